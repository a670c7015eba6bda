shader_type canvas_item;
// Premultiplied blending adds the channel's value as it is; plain mixing would weight it by
// COLOR.a, which is 0 for the red, green and blue channels.
render_mode blend_premul_alpha;

uniform sampler2D tex_main;
uniform vec4 channel;

void fragment() {
	COLOR = channel * texture(tex_main, UV).a;
}
