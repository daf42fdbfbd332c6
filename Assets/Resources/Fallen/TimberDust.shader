// Blank placeholder (issue 26): the shader source does not ship; the engine stand-in draws nothing.
Shader "Torlavex/Fallen/TimberDust" { }
