// Blank placeholder shader (no art): Resources/Characters/CharacterHair, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/Hair"
{
	SubShader
	{
		Pass { }
	}
}
