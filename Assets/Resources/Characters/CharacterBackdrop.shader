// Blank placeholder shader (no art): Resources/Characters/CharacterBackdrop, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/Backdrop"
{
	SubShader
	{
		Pass { }
	}
}
