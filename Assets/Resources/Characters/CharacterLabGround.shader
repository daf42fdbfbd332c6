// Blank placeholder shader (no art): Resources/Characters/CharacterLabGround, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/LabGround"
{
	SubShader
	{
		Pass { }
	}
}
