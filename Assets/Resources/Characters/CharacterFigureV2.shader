// Blank placeholder shader (no art): Resources/Characters/CharacterFigureV2, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/FigureV2"
{
	SubShader
	{
		Pass { }
	}
}
