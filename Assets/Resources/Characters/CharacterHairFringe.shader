// Blank placeholder shader (no art): Resources/Characters/CharacterHairFringe, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/HairFringe"
{
	SubShader
	{
		Pass { }
	}
}
