shader_type canvas_item;
render_mode blend_mix;

uniform sampler2D tex_main;
uniform sampler2D tex_mask;
uniform vec4 color_base;
uniform vec4 color_multiply;
uniform vec4 color_screen;
uniform vec4 channel;
uniform float mask_scale;
uniform vec2 mesh_offset;

varying vec2 local_position;

void vertex() {
	local_position = VERTEX;
}

void fragment() {
	vec4 color = texture(tex_main, UV) * color_base;
	color.rgb = color.rgb * color_multiply.rgb;
	color.rgb = color.rgb + color_screen.rgb - color.rgb * color_screen.rgb;
	vec2 mask_uv = (local_position - mesh_offset) * mask_scale / vec2(textureSize(tex_mask, 0));
	vec4 mask = texture(tex_mask, mask_uv);
	color.a *= clamp(dot(mask, channel), 0.0, 1.0);
	COLOR = color;
}
