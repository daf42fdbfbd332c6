// Blank placeholder (issue 30): the decor lights' shader, which DecorLights loads as Resources/Decor/DecorLight; the engine stand-in draws nothing.
Shader "Torlavex/Decor/DecorLight" { }
