// Blank placeholder (no art): the glow of the marks on the ground, which GroundMarks loads as Resources/Outline/HexGlow;
// its Properties are the values the marks' code and self-test name, with their defaults.
Shader "Torlavex/HexGlow"
{
    Properties
    {
        _BaseColor ("Gain", Color) = (1, 1, 1, 1)
        _Night ("Night share", Range(0, 1)) = 1
        _LineWeight ("Line weight", Float) = 0.8
        _LinePixels ("Line pixels", Float) = 0.8
        _LineBoost ("Line boost", Float) = 0.5
        _Inner ("Inner", Float) = 0.5
        _Hidden ("Hidden", Float) = 0.55
        _HiddenLine ("Hidden line", Float) = 0.4
        _HiddenInner ("Hidden inner", Float) = 1
        _HiddenTint ("Hidden tint", Float) = 0.6
        _SeenStencil ("Seen stencil", Int) = 8
        _HiddenStencil ("Hidden stencil", Int) = 8
        _HiddenZTest ("Hidden ZTest", Int) = 5
    }
    SubShader { Pass { } }
}
