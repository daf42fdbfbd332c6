namespace Torlavex.Presentation
{
}
