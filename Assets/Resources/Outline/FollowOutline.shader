// Blank placeholder (no art): the follow outline's shader, which FollowOutline loads as Resources/Outline/FollowOutline.
Shader "Torlavex/FollowOutline"
{
    SubShader { Pass { } }
}
