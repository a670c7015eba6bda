shader_type canvas_item;
// blend_mul multiplies by the colour alone and ignores alpha, so alpha is folded into the
// colour: it moves toward white, which changes nothing, as alpha falls to 0.
render_mode blend_mul;

uniform sampler2D tex_main;
uniform vec4 color_base;
uniform vec4 color_multiply;
uniform vec4 color_screen;

void fragment() {
	vec4 color = texture(tex_main, UV) * color_base;
	color.rgb = color.rgb * color_multiply.rgb;
	color.rgb = color.rgb + color_screen.rgb - color.rgb * color_screen.rgb;
	color.rgb = mix(vec3(1.0), color.rgb, color.a);
	COLOR = color;
}
