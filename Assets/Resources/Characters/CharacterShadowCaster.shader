// Blank placeholder shader (no art): Resources/Characters/CharacterShadowCaster, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/ShadowCaster"
{
	SubShader
	{
		Pass { }
	}
}
