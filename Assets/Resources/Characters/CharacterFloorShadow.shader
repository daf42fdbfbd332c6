// Blank placeholder shader (no art): Resources/Characters/CharacterFloorShadow, which the character stage and the Character Lab load by name.
Shader "Torlavex/Character/FloorShadow"
{
	SubShader
	{
		Pass { }
	}
}
