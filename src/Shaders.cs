/*
 * Holds the GLSL sources for three drawing passes of a night fantasy scene: lit objects, a
 * procedural sky and landscape behind them, and a post pass that turns linear light into SDR or
 * HDR10 output. The object and background shaders write unclamped linear colour. The post pass
 * reads that colour through the `hdr` sampler, adds blurred mip levels as bloom, then tone maps.
 * The object and background programs both read the palette uniforms c0, c1, c2 and the time T, so
 * giving them the same values keeps reflections and rim light in tune with the sky.
 */
namespace FantasySaver{
 /// <summary>
 /// Holds only const strings, so C# bakes each value into every place that uses it. Inside these
 /// @"..." verbatim strings, newlines and backslashes are kept as written, and a double quote would
 /// have to be doubled. GLSL allows only whitespace or comments before #version, which is why each
 /// source opens with it right after the quote.
 /// </summary>
 static class Shaders{
 /// <summary>
 /// Vertex stage for objects. Vertices supply a position, a normal, an offset direction in_aux and
 /// a material id. The vec4s i0 to i3 become the columns of a model matrix, and i4 packs four
 /// values: x feeds v_hue, y feeds v_w, z is the offset amount A, and w is the wash value v_t.
 /// Position moves by in_aux*A before it is scaled by norm, so A=0 keeps the base shape and A=1
 /// applies the full offset. v_pos is in view space, which lets the fragment stage treat the eye as
 /// the origin. v_obj and v_on keep the unmoved object-space position and normal, so patterns stay
 /// fixed to the surface while A changes.
 /// </summary>
 public const string ObjVS=@"#version 330 core
layout(location=0) in vec3 in_pos; layout(location=1) in vec3 in_nrm; layout(location=2) in vec3 in_aux; layout(location=3) in float in_mat;
layout(location=4) in vec4 i0; layout(location=5) in vec4 i1; layout(location=6) in vec4 i2; layout(location=7) in vec4 i3; layout(location=8) in vec4 i4;
uniform mat4 view, proj; uniform float norm, T; uniform int kind;
out vec3 v_nrm; out vec3 v_pos; out vec3 v_obj; out vec3 v_on; out vec3 v_aux; flat out float v_mat; out float v_hue; out float v_w; out float v_a; out float v_t;
void main(){
    vec3 p = in_pos, n = in_nrm;
    float A = i4.z;
    p += in_aux*A;
    mat4 M = view*mat4(i0, i1, i2, i3);
    vec4 q = M*vec4(p*norm, 1.0);
    v_pos = q.xyz; v_nrm = mat3(M)*n; v_obj = in_pos; v_on = in_nrm; v_aux = in_aux; v_mat = in_mat; v_hue = i4.x; v_w = i4.y; v_a = A; v_t = i4.w;
    gl_Position = proj*q;
}";
 /// <summary>
 /// Chooses a surface recipe from the flat material id v_mat through a chain of thresholds:
 /// m&lt;0.5 is 0, m&lt;1.5 is 1, and so on, and anything from 25.5 up falls to the egg scales.
 /// drake() maps v_hue*3 to one of five colourways; for example, v_hue=0.3 gives s=0.9 and
 /// floor(4.5)=4, the last pair. light() combines GGX, Schlick Fresnel and a Schlick-Smith term,
 /// and its final PI cancels the diffuse 1/PI. v_t packs a wash code and a strength: v_t=5.4 gives
 /// tcode 2 and tamt 1.4, so the mix weight is min(1,1.47)=1, a full gold wash. Colour dims toward
 /// 35% as depth goes from camD+0.8 to camD+3.
 /// </summary>
 public const string ObjFS=@"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform int kind;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(-0.40, 0.75, 0.52);
const vec3 MOON = vec3(0.75, 0.80, 1.0);
const vec3 GLD = vec3(1.0, 0.74, 0.30);
// dragon colourways: scale colour and belly
void drake(float s, out vec3 sc, out vec3 bl){
    int k = int(floor(fract(s)*5.0));
    if (k == 0) { sc = vec3(0.05, 0.45, 0.30); bl = vec3(0.85, 0.70, 0.35); }
    else if (k == 1) { sc = vec3(0.60, 0.05, 0.05); bl = vec3(1.0, 0.70, 0.25); }
    else if (k == 2) { sc = vec3(0.12, 0.15, 0.55); bl = vec3(0.70, 0.80, 0.95); }
    else if (k == 3) { sc = vec3(0.35, 0.10, 0.50); bl = vec3(0.95, 0.60, 0.85); }
    else { sc = vec3(0.55, 0.42, 0.08); bl = vec3(0.98, 0.90, 0.55); }
}
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*1.5, mix(c1*0.35, c0*0.30, smoothstep(0.6, 1.0, y)), smoothstep(0.35, 0.65, y));
    e += MOON*9.0*pow(max(dot(R, normalize(KEY)), 0.0), 220.0);
    e += c1*3.0*pow(max(dot(R, normalize(vec3(0.8, 0.1, 0.5))), 0.0), 60.0);
    e += c0*2.5*pow(max(dot(R, normalize(vec3(-0.8, -0.2, 0.5))), 0.0), 60.0);
    return e;
}
vec3 fresnel(vec3 F0, float c){ return F0 + (1.0 - F0)*pow(1.0 - c, 5.0); }
float ggx(float NdH, float a){ float a2 = a*a; float d = NdH*NdH*(a2 - 1.0) + 1.0; return a2/(PI*d*d + 1e-6); }
vec3 light(vec3 N, vec3 V, vec3 L, vec3 lc, vec3 alb, float rough, float metal){
    vec3 H = normalize(L + V);
    float NdL = max(dot(N, L), 0.0), NdV = max(dot(N, V), 1e-3), NdH = max(dot(N, H), 0.0);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    float a = max(rough*rough, 0.002);
    vec3 F = fresnel(F0, max(dot(H, V), 0.0));
    float k = a*0.5;
    float G = (NdL/(NdL*(1.0 - k) + k))*(NdV/(NdV*(1.0 - k) + k));
    vec3 spec = ggx(NdH, a)*F*G/(4.0*NdL*NdV + 1e-4);
    vec3 diff = alb*(1.0 - metal)*(1.0 - F)/PI;
    return (diff + spec)*lc*NdL*PI;
}
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, normalize(KEY), MOON*1.4, alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, 0.3, 0.7)), c1*1.4*(1.0 + 0.8*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*1.6, alb, rough, metal);
    col += light(N, V, normalize(vec3(0.0, -0.8, 0.5)), vec3(1.0, 0.5, 0.15)*0.5, alb, rough, metal);   // firelight from below
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2*2.5, c0*0.25, N.y*0.5 + 0.5)*0.3;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
float n3(vec3 p){ vec3 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(mix(h13(i), h13(i + vec3(1,0,0)), f.x), mix(h13(i + vec3(0,1,0)), h13(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h13(i + vec3(0,0,1)), h13(i + vec3(1,0,1)), f.x), mix(h13(i + vec3(0,1,1)), h13(i + vec3(1,1,1)), f.x), f.y), f.z); }
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, normalize(KEY)), 0.0), pw) + 0.5*pow(max(dot(R, normalize(vec3(0.6, 0.3, 0.7))), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*4.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*28.0*sp*(1.0 + tw);
}
vec3 glitter(vec3 p, float sc, float dens, vec3 tint){
    vec3 c = floor(p*sc);
    float h = h13(c);
    float on = step(1.0 - dens, h)*pow(0.5 + 0.5*sin(T*3.0 + h*80.0), 16.0);
    return tint*28.0*on;
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.2);
    vec3 dsc, dbl; drake(v_hue*3.0, dsc, dbl);
    vec3 col;
    if (m < 0.5) {                                   // dragon scales: overlapping plates with an iridescent sheen
        vec2 g = vec2(v_obj.x*40.0, atan(v_obj.z, v_obj.y)*6.0);
        vec2 c = floor(g); vec2 f = fract(g + vec2(0.0, 0.5*mod(c.x, 2.0))) - 0.5;
        float scale = smoothstep(0.55, 0.35, length(f*vec2(1.0, 1.3)));
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.2 + v_hue*3.0 + vec3(0.0, 0.33, 0.67)));
        vec3 alb = dsc*(0.7 + 0.5*scale);
        col = shade(normalize(N + 0.15*vec3(f, 0.0)), V, alb, 0.30, 0.5) + mix(dsc, iri, 0.5)*rim*1.3*pulse + glint(N, V, 100.0, v_hue + scale, mix(iri, vec3(1.0), 0.4))*0.35;
    } else if (m < 1.5) {                            // ridged belly plates
        float ridge = 0.8 + 0.2*step(0.5, fract(v_obj.x*25.0));
        col = shade(N, V, dbl*ridge, 0.45, 0.0) + dbl*rim*0.4;
    } else if (m < 2.5) {                            // horns, spines and claws: polished ivory
        col = shade(N, V, vec3(0.92, 0.86, 0.70), 0.30, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0, 0.95, 0.85))*0.4;
    } else if (m < 3.5) {                            // dragon eyes: molten gold with a slit
        float slit = smoothstep(0.004, 0.0, abs(v_obj.x - 1.08) - 0.003);
        col = mix(vec3(1.0, 0.55, 0.05)*(4.0 + 3.0*kick), vec3(0.0), slit*0.9);
    } else if (m < 4.5) {                            // wing membrane: thin, veined, glowing where light comes through
        float vein = smoothstep(0.92, 1.0, abs(sin(atan(v_obj.y, v_obj.x)*10.0 + length(v_obj.xy)*6.0)));
        vec3 mc = mix(dsc*1.2 + vec3(0.15, 0.0, 0.05), dbl, 0.25);
        float back = pow(max(dot(-N, normalize(KEY)), 0.0), 1.4) + 0.6*rim;
        col = shade(N, V, mc*(1.0 - 0.4*vein), 0.5, 0.0) + mc*back*1.3*pulse;
    } else if (m < 5.5) {                            // castle stone: blocks, mortar and moss
        vec2 g = vec2(atan(v_obj.y, v_obj.x)*5.0, v_obj.z*16.0);
        g.x += 0.5*mod(floor(g.y), 2.0);
        vec2 f = fract(g);
        float mortar = max(smoothstep(0.92, 1.0, f.x), smoothstep(0.88, 1.0, f.y));
        vec3 alb = mix(vec3(0.55, 0.52, 0.50)*(0.8 + 0.3*h13(floor(vec3(g, 1.0)))), vec3(0.25, 0.24, 0.22), mortar);
        col = shade(N, V, alb, 0.85, 0.0);
    } else if (m < 6.5) {                            // slate roof
        col = shade(N, V, vec3(0.15, 0.20, 0.55)*(0.8 + 0.3*step(0.5, fract(v_obj.z*30.0))), 0.4, 0.0) + c1*rim*0.4;
    } else if (m < 7.5) {                            // gold
        col = shade(N, V, GLD, 0.18, 1.0) + glint(N, V, 110.0, v_hue + v_obj.x*5.0, vec3(1.0, 0.82, 0.45))*0.9 + c1*rim*0.4*pulse;
    } else if (m < 8.5) {                            // pennant
        col = shade(N, V, vec3(0.80, 0.08, 0.15), 0.5, 0.0) + vec3(0.8, 0.1, 0.15)*0.15;
    } else if (m < 9.5) {                            // lit windows
        col = vec3(1.0, 0.68, 0.30)*(3.0 + kick)*(0.9 + 0.1*sin(T*4.0 + v_hue*20.0));
    } else if (m < 10.5) {                           // oak door
        col = shade(N, V, vec3(0.25, 0.15, 0.08), 0.7, 0.0);
    } else if (m < 11.5) {                           // wizard's velvet with embroidered stars
        float st = step(0.93, h13(floor(v_obj*30.0)));
        vec3 hc = fract(v_hue*3.0) < 0.5 ? vec3(0.20, 0.10, 0.55) : vec3(0.08, 0.20, 0.45);
        col = shade(N, V, hc, 0.75, 0.0) + hc*pow(rim, 1.2)*1.3 + GLD*st*(1.0 + 2.0*pow(0.5 + 0.5*sin(T*3.0 + h13(floor(v_obj*30.0))*40.0), 6.0));
    } else if (m < 12.5) {                           // glass: drawn only where it reflects
        vec3 refl = env(reflect(-V, N))*(fresnel(vec3(0.04), nv) + 0.03) + glint(N, V, 300.0, v_hue, vec3(1.0))*1.2;
        if (dot(refl, vec3(0.33)) < 0.05) discard;
        col = refl;
    } else if (m < 13.5) {                           // bubbling potion: glowing, swirling
        vec3 pc = fract(v_hue*3.0) < 0.33 ? vec3(0.30, 1.0, 0.45) : fract(v_hue*3.0) < 0.66 ? vec3(1.0, 0.25, 0.65) : vec3(0.35, 0.55, 1.0);
        float sw = 0.6 + 0.4*sin(v_obj.y*30.0 + atan(v_obj.z, v_obj.x)*3.0 - T*2.0);
        col = pc*(1.6 + 1.6*sw + 1.5*kick);
    } else if (m < 14.5) {                           // cork
        col = shade(N, V, vec3(0.55, 0.40, 0.25)*(0.8 + 0.3*n3(v_obj*60.0)), 0.8, 0.0);
    } else if (m < 15.5) {                           // bubbles
        col = vec3(0.85, 1.0, 0.9)*(2.0 + 3.0*pow(0.5 + 0.5*sin(T*5.0 + v_hue*30.0 + v_obj.x*40.0), 4.0));
    } else if (m < 16.5) {                           // crystal orb: swirling mist inside, a bright reflection outside
        vec3 d = normalize(v_obj - vec3(0.0, 0.42, 0.0));
        float sw = n3(d*3.0 + vec3(T*0.3, -T*0.2, T*0.25))*0.6 + n3(d*7.0 - T*0.4)*0.4;
        vec3 mist = mix(c0, c1, sw)*(0.6 + 2.0*pow(sw, 3.0))*(1.0 + kick);
        col = mist*(0.3 + 0.7*nv) + env(reflect(-V, N))*fresnel(vec3(0.04), nv)*1.2 + glint(N, V, 300.0, v_hue, vec3(1.0))*1.2;
    } else if (m < 17.5) {                           // blade steel
        col = shade(N, V, vec3(0.85, 0.88, 0.92), 0.10, 1.0) + glint(N, V, 200.0, v_hue + v_obj.x*3.0, vec3(0.9, 0.95, 1.0))*1.1;
    } else if (m < 18.5) {                           // runes running down the fuller, pulsing
        float run = step(0.5, fract(v_obj.x*14.0))*step(0.3, h13(floor(vec3(v_obj.x*14.0, 0.0, 0.0))));
        col = vec3(0.30, 0.80, 1.0)*(0.6 + 4.0*run*(0.6 + 0.4*sin(T*3.0 - v_obj.x*10.0)))*pulse;
    } else if (m < 19.5) {                           // leather grip
        col = shade(N, V, vec3(0.30, 0.15, 0.08)*(0.85 + 0.15*sin(atan(v_obj.z, v_obj.y)*8.0 + v_obj.x*80.0)), 0.7, 0.0);
    } else if (m < 20.5) {                           // cut gems
        vec3 gc = fract(v_hue*5.0) < 0.33 ? vec3(0.95, 0.05, 0.20) : fract(v_hue*5.0) < 0.66 ? vec3(0.10, 0.80, 0.35) : vec3(0.20, 0.35, 1.0);
        float facet = h13(floor(N*6.0 + 3.0));
        col = gc*(0.4 + 0.8*facet)*(1.0 + kick) + glint(N, V, 220.0, v_hue + facet, mix(gc, vec3(1.0), 0.4))*1.3;
    } else if (m < 21.5) {                           // painted shield
        vec3 sc = fract(v_hue*3.0) < 0.5 ? vec3(0.10, 0.15, 0.55) : vec3(0.55, 0.05, 0.08);
        float quarter = step(0.0, v_obj.x*v_obj.z);
        col = shade(N, V, mix(sc, sc*0.6, quarter*0.5), 0.35, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0))*0.3;
    } else if (m < 22.5) {                           // chest wood
        col = shade(N, V, vec3(0.35, 0.20, 0.10)*(0.8 + 0.2*sin(v_obj.x*60.0 + 4.0*n3(v_obj*vec3(2.0, 20.0, 20.0)))), 0.7, 0.0);
    } else if (m < 23.5) {                           // leather book cover
        col = shade(N, V, vec3(0.45, 0.08, 0.10), 0.6, 0.0) + GLD*0.3*smoothstep(0.012, 0.0, abs(abs(v_obj.x) - 0.36));
    } else if (m < 24.5) {                           // parchment pages with a glowing sigil
        vec2 p = vec2(abs(v_obj.x) - 0.2, v_obj.y);
        float r = length(p);
        float ring = smoothstep(0.008, 0.0, abs(r - 0.12)) + smoothstep(0.008, 0.0, abs(r - 0.07));
        float star = smoothstep(0.008, 0.0, abs(cos(atan(p.y, p.x)*2.5)*r - 0.0))*step(r, 0.12);
        vec3 alb = vec3(0.95, 0.90, 0.75)*(0.85 + 0.15*n3(v_obj*30.0));
        col = shade(N, V, alb, 0.7, 0.0) + mix(c0, c1, 0.5)*(ring + 0.6*star)*(2.0 + 2.0*kick);
    } else if (m < 25.5) {                           // molten light between the egg's scales
        float fl = 0.7 + 0.3*sin(T*2.0 + v_obj.y*12.0 + v_hue*20.0);
        col = mix(vec3(1.0, 0.35, 0.05), dbl, 0.3)*(2.5 + 2.5*kick)*fl;
    } else {                                         // egg scales: metallic, iridescent
        vec3 iri = 0.5 + 0.5*cos(6.2831*(nv*1.5 + v_hue*2.0 + vec3(0.0, 0.33, 0.67)));
        col = shade(N, V, dsc*1.2, 0.25, 0.6) + iri*rim*0.8 + glint(N, V, 120.0, v_hue + v_obj.y*7.0, mix(iri, vec3(1.0), 0.5))*0.5;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // castle quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(0.70, 0.68, 0.75) : tcode < 2.5 ? vec3(1.0, 0.72, 0.25) : tcode < 3.5 ? vec3(0.15, 0.10, 0.40) : vec3(0.85, 0.85, 1.0);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        float gain = tcode < 1.5 ? 1.2 : tcode < 2.5 ? 2.0 : tcode < 3.5 ? 0.6 : 1.6;
        col = mix(col, (tc*(0.12 + 1.0*lum) + tc*rim*(1.3 + 1.3*v_w))*gain, min(1.0, 1.05*tamt));
    }
    float depth = -v_pos.z;
    col *= mix(1.0, 0.35, smoothstep(camD + 0.8, camD + 3.0, depth));
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";
 /// <summary>
 /// Builds a screen-covering triangle from gl_VertexID alone, with no vertex attributes. Ids 0, 1
 /// and 2 give (-1,-1), (3,-1) and (-1,3). That triangle contains the whole [-1,1] clip square, so
 /// one three-vertex draw shades every pixel once, with no diagonal seam between two triangles.
 /// </summary>
 public const string BgVS=@"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";
 /// <summary>
 /// Paints the backdrop per pixel in back-to-front layers, each adding to or overwriting col. The
 /// order is: sky gradient, stars, light ribbon, two moons, two mountain ranges, three islands with
 /// falls, cliff and castle, lake, rising sparks, then a vignette. q centres the pixel and divides
 /// by height. For res (1920,1080) and off (0,0), pixel (960,540) becomes (0,0), the top edge is
 /// q.y=0.5, and x spans about ±0.89, so features placed by ar keep their relative spot at any
 /// width. off shifts gl_FragCoord, so a viewport placed away from the origin still centres. Below
 /// q.y=-0.30 the lake discards all earlier colour and rebuilds it from c2, a faint c0/c1 glow and
 /// rippled moon streaks.
 /// </summary>
 public const string BgFS=@"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 4; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
float island(vec2 q, vec2 c, float w){
    vec2 d = (q - c)/w;
    float top = 0.06 - 0.10*d.x*d.x;
    float bot = -0.10 - 0.6*(1.0 - abs(d.x))*(0.7 + 0.3*fbm(vec2(d.x*6.0, c.x)));
    return (abs(d.x) < 1.0 && d.y < top && d.y > bot) ? 1.0 : 0.0;
}
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    vec3 col = mix(mix(c1, vec3(1.0, 0.45, 0.25), 0.5)*0.18, c2*1.5, smoothstep(-0.30, 0.45, q.y));
    vec2 sg = q*85.0; vec2 sc = floor(sg); float sh = h21(sc);
    col += vec3(0.9, 0.9, 1.0)*step(0.985, sh)*exp(-dot(fract(sg) - 0.5, fract(sg) - 0.5)*60.0)*smoothstep(-0.05, 0.4, q.y)*(0.5 + 0.5*sin(T*2.0 + sh*50.0));
    // a ribbon of magic light across the sky
    float rb = 0.25 + 0.08*sin(q.x*2.0 + T*0.07) + 0.04*sin(q.x*5.0 - T*0.11);
    col += mix(c0, c1, 0.5 + 0.5*sin(q.x*3.0 + T*0.2))*0.20*exp(-pow((q.y - rb)*12.0, 2.0))*(0.6 + 0.4*fbm(vec2(q.x*8.0 - T*0.2, 1.0)));
    // two moons
    vec2 m1 = vec2(-0.30*ar, 0.32), m2 = vec2(-0.20*ar, 0.38);
    col += vec3(0.7, 0.75, 1.0)*0.25*exp(-length(q - m1)*9.0) + vec3(1.0, 0.7, 0.5)*0.12*exp(-length(q - m2)*14.0);
    col = mix(col, vec3(0.95, 0.95, 1.0)*3.0*(0.9 + 0.1*fbm((q - m1)*30.0)), smoothstep(0.060, 0.056, length(q - m1)));
    col = mix(col, vec3(1.0, 0.75, 0.55)*1.8, smoothstep(0.024, 0.021, length(q - m2)));
    // distant mountains
    float mt = -0.16 + 0.20*pow(1.0 - abs(sin(q.x*2.3 + 0.7)), 2.0) + 0.06*fbm(vec2(q.x*5.0, 4.0));
    if (q.y < mt) col = mix(c2*1.3 + vec3(0.03, 0.02, 0.06), col, 0.35 + 0.4*smoothstep(mt - 0.15, mt, q.y));
    float mt2 = -0.24 + 0.10*pow(1.0 - abs(sin(q.x*3.7 + 2.1)), 3.0) + 0.04*fbm(vec2(q.x*9.0, 7.0));
    if (q.y < mt2) col = c2*0.8 + vec3(0.015, 0.01, 0.03);
    // floating islands with waterfalls
    for (int k = 0; k < 3; k++) {
        float fk = float(k);
        vec2 c = vec2((fk - 1.0)*0.55*ar + 0.1*sin(fk*2.0), 0.10 + 0.08*sin(fk*1.7) + 0.01*sin(T*0.3 + fk));
        float w = 0.10 + 0.03*fk;
        if (island(q, c, w) > 0.5) {
            col = mix(c2*0.8 + vec3(0.02, 0.01, 0.03), vec3(0.10, 0.25, 0.12)*0.4, step(c.y + 0.0*w, q.y - 0.0));
        }
        float wx = c.x + w*0.35;
        if (abs(q.x - wx) < 0.0035 && q.y < c.y - 0.01 && q.y > c.y - 0.14) col += vec3(0.5, 0.7, 1.0)*0.22*smoothstep(c.y - 0.14, c.y - 0.03, q.y)*(0.6 + 0.4*sin(q.y*200.0 + T*8.0));
    }
    // a castle on a cliff, its windows lit
    float cx = 0.36*ar;
    float cliff = -0.30 + 0.18*smoothstep(cx + 0.30, cx - 0.05, q.x)*smoothstep(cx - 0.40, cx - 0.10, q.x);
    float cstl = 0.0;
    for (int k = 0; k < 4; k++) {
        float fk = float(k);
        float tx = cx - 0.12 + 0.08*fk, tw = 0.018 + 0.006*mod(fk, 2.0), th = cliff + 0.08 + 0.05*mod(fk + 1.0, 3.0);
        if (abs(q.x - tx) < tw && q.y < th) cstl = 1.0;
        if (abs(q.x - tx) < tw*1.2 && q.y > th && q.y < th + 0.05*(1.0 - abs(q.x - tx)/(tw*1.2))) cstl = 1.0;
    }
    if (q.y < cliff || cstl > 0.5) {
        col = c2*0.5 + vec3(0.01, 0.005, 0.02);
        vec2 wg = vec2(q.x*160.0, q.y*90.0); vec2 wc = floor(wg);
        if (cstl > 0.5 && q.y > cliff && h21(wc) > 0.75 && fract(wg.x) < 0.5 && fract(wg.y) < 0.6) col = vec3(1.0, 0.65, 0.25)*0.9;
    }
    if (q.y < -0.30) {                               // a still lake mirroring the moons and the magic ribbon
        float d = -0.30 - q.y;
        float rip = 0.004*sin(q.y*180.0 + T*1.5) + 0.003*sin(q.x*40.0 - T);
        col = c2*0.55 + mix(c0, c1, 0.5)*0.05*exp(-d*6.0);
        col += vec3(0.95, 0.95, 1.0)*0.8*exp(-pow((q.x + rip - m1.x)*28.0, 2.0))*exp(-d*3.0)*(0.5 + 0.5*sin(q.y*300.0 + T*2.0));
        col += vec3(1.0, 0.75, 0.55)*0.4*exp(-pow((q.x + rip - m2.x)*45.0, 2.0))*exp(-d*4.0)*(0.5 + 0.5*sin(q.y*260.0 - T*2.0));
    }
    // sparks of magic drifting up
    vec2 g = (q + vec2(0.04*sin(T*0.5 + q.y*6.0), -T*0.03))*vec2(26.0, 26.0); vec2 c = floor(g);
    float h = h21(c);
    if (h > 0.93) col += mix(c0, c1, h21(c + 3.0))*exp(-dot(fract(g) - 0.5, fract(g) - 0.5)*110.0)*(0.6 + 1.4*pow(0.5 + 0.5*sin(T*3.0 + h*50.0), 4.0));
    col *= 1.0 - 0.28*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";
 /// <summary>
 /// Converts linear scene light into display values. uv is gl_FragCoord/outRes, flipped vertically
 /// when flipY is 1. Bloom adds tent blurs of mip levels 3, 4.5 and 6 with weights 0.25, 0.35 and
 /// 0.40, so hdr needs current mipmaps at least that deep. With sdr==1, a filmic rational curve and
 /// 1/2.2 gamma produce 0–1 output. Otherwise 1.0 maps to 203 nits, and a soft knee keeps values
 /// below peak*4. The matrix converts BT.709 primaries to BT.2020, and sat scales chroma around
 /// BT.2020 luma. Values are clamped at peak, and the ST 2084 PQ curve encodes nits/10000. For
 /// example, col 1 with peak 1000 gives 203/(1+203/4000), about 193 nits.
 /// </summary>
 public const string PostFS=@"#version 330 core
uniform sampler2D hdr; uniform vec2 outRes; uniform int sdr, flipY; uniform float peak, sat, bloomAmt;
out vec4 frag;
vec2 uv;
vec3 blur(float lod){            // 9-tap tent on a mip level, so the wide glow has no blocky texel edges
    vec2 ts = 1.0/vec2(textureSize(hdr, int(lod)));
    vec3 s = textureLod(hdr, uv, lod).rgb*0.25;
    s += (textureLod(hdr, uv + ts*vec2(1.0, 0.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, 0.0), lod).rgb +
          textureLod(hdr, uv + ts*vec2(0.0, 1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(0.0, 1.0), lod).rgb)*0.125;
    s += (textureLod(hdr, uv + ts, lod).rgb + textureLod(hdr, uv - ts, lod).rgb +
          textureLod(hdr, uv + ts*vec2(1.0, -1.0), lod).rgb + textureLod(hdr, uv - ts*vec2(1.0, -1.0), lod).rgb)*0.0625;
    return s;
}
void main(){
    uv = gl_FragCoord.xy/outRes;
    if (flipY == 1) uv.y = 1.0 - uv.y;
    vec3 col = textureLod(hdr, uv, 0.0).rgb;
    vec3 bloom = blur(3.0)*0.25 + blur(4.5)*0.35 + blur(6.0)*0.40;
    col += bloomAmt*bloom;
    if (sdr == 1) {
        vec3 x = col*1.1;
        x = (x*(2.51*x + 0.03))/(x*(2.43*x + 0.59) + 0.14);
        frag = vec4(pow(clamp(x, 0.0, 1.0), vec3(1.0/2.2)), 1.0);
        return;
    }
    vec3 nits = col*203.0;
    nits = nits/(1.0 + nits/(peak*4.0));
    mat3 m = mat3(0.6274, 0.0691, 0.0164, 0.3293, 0.9195, 0.0880, 0.0433, 0.0114, 0.8956);
    vec3 c = m*nits;
    float Y = dot(c, vec3(0.2627, 0.6780, 0.0593));
    c = max(Y + (c - Y)*sat, 0.0);
    c = min(c, vec3(peak));
    vec3 L = clamp(c/10000.0, 0.0, 1.0);
    const float m1 = 0.1593017578125, m2 = 78.84375, c1 = 0.8359375, c2 = 18.8515625, c3 = 18.6875;
    vec3 Lm = pow(L, vec3(m1));
    frag = vec4(pow((c1 + c2*Lm)/(1.0 + c3*Lm), vec3(m2)), 1.0);
}";
 }
}
