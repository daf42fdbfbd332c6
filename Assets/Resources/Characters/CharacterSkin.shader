// Blank placeholder shader (no art): Resources/Characters/CharacterSkin, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/Skin"
{
	SubShader
	{
		Pass { }
	}
}
