// Blank placeholder shader (no art): Resources/Characters/CharacterEye, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/Eye"
{
	SubShader
	{
		Pass { }
	}
}
