/*
 * Holds the GLSL programs for scene objects, a sky backdrop and a screen-space post pass, plus the
 * Win32 calls that tie a window to a GL context. The object vertex shader places each mesh in view
 * space and passes per-vertex and packed per-object values to the object fragment shader. That
 * shader picks a material from an id and writes unclamped linear light. The background pair paints
 * a procedural sky from one attribute-less triangle. The post shader reads the linear image and
 * its mip chain, adds bloom, and encodes the result for SDR or HDR10.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenSaver {
  // GLSL sources for the scene, the sky and the screen-space post pass
  internal static class Shaders {

    /// <summary>
    /// i0 to i3 become the columns of the model matrix, and i4 packs hue, a weight, a displacement
    /// amount A and a tint code. The vertex is pushed along in_aux by A before the uniform norm
    /// scale, so A = 0 gives the rest shape and A = 1 adds the full aux offset. Output stays in
    /// view space because the fragment shader takes the eye direction as -v_pos. v_obj and v_on
    /// keep the undisplaced object-space values, so procedural patterns stay fixed to the mesh. The
    /// normal is not renormalised here; the fragment shader does that.
    /// </summary>
    public const string ObjVS = @"#version 330 core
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
    /// Selects a material from v_mat by half-integer thresholds: 0 is bark, 4 is koi, 7 and 8 share
    /// paper with 8 dimmed to 0.82, and 20.5 or more falls to river stone. light() is GGX specular
    /// plus Fresnel-weighted Lambert diffuse, scaled by PI so diffuse becomes albedo times NdL;
    /// shade() sums four lights, an environment reflection and ambient. v_t packs a tint as tcode =
    /// floor(v_t/2) and tamt = the remainder; for example, 5.4 gives tcode 2 (yellow) and tamt 1.4,
    /// which is a full wash. Mist starts beyond camD+0.8 and reaches 35% at camD+3.5.
    /// </summary>
    public const string ObjFS = @"#version 330 core
#define PI 3.14159265
uniform float T, kick, camD, norm;
uniform int kind;
uniform vec3 c0, c1, c2;
in vec3 v_nrm; in vec3 v_pos; in vec3 v_obj; in vec3 v_on; in vec3 v_aux; flat in float v_mat; in float v_hue; in float v_w; in float v_a; in float v_t;
out vec4 frag;
const vec3 KEY = vec3(0.55, 0.55, 0.62);
const vec3 SUNC = vec3(1.0, 0.82, 0.65);
vec3 env(vec3 R){
    float y = R.y*0.5 + 0.5;
    vec3 e = mix(c2*3.0 + vec3(0.05, 0.04, 0.05), mix(c0*0.45, vec3(0.75, 0.80, 0.95)*0.35, smoothstep(0.6, 1.0, y)), smoothstep(0.3, 0.65, y));
    e += SUNC*7.0*pow(max(dot(R, normalize(KEY)), 0.0), 120.0);
    e += c1*1.2*pow(max(dot(R, normalize(vec3(-0.8, 0.2, 0.5))), 0.0), 40.0);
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
// soft dawn light: a low warm sun, cool sky fill, a pink bounce
vec3 shade(vec3 N, vec3 V, vec3 alb, float rough, float metal){
    vec3 col = vec3(0.0);
    col += light(N, V, normalize(KEY), SUNC*1.5, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.5, 0.7, 0.5)), vec3(0.75, 0.80, 1.0)*0.7, alb, rough, metal);
    col += light(N, V, normalize(vec3(-0.6, 0.1, -0.75)), c0*1.4*(1.0 + 0.8*v_w), alb, rough, metal);
    col += light(N, V, normalize(vec3(0.6, -0.4, -0.5)), c1*0.9, alb, rough, metal);
    vec3 F0 = mix(vec3(0.04), alb, metal);
    vec3 F = fresnel(F0, max(dot(N, V), 0.0));
    col += env(reflect(-V, N))*F*pow(1.0 - rough, 2.0);
    col += alb*(1.0 - metal)*mix(c2*3.0 + vec3(0.02), c0*0.25, N.y*0.5 + 0.5)*0.25;
    return col;
}
float h13(vec3 p){ return fract(sin(dot(p, vec3(12.9898, 78.233, 37.719)))*43758.5453); }
float n3(vec3 p){ vec3 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(mix(h13(i), h13(i + vec3(1,0,0)), f.x), mix(h13(i + vec3(0,1,0)), h13(i + vec3(1,1,0)), f.x), f.y),
               mix(mix(h13(i + vec3(0,0,1)), h13(i + vec3(1,0,1)), f.x), mix(h13(i + vec3(0,1,1)), h13(i + vec3(1,1,1)), f.x), f.y), f.z); }
vec3 glint(vec3 N, vec3 V, float pw, float salt, vec3 tint){
    vec3 R = reflect(-V, N);
    float sp = pow(max(dot(R, normalize(KEY)), 0.0), pw);
    float tw = pow(0.5 + 0.5*sin(T*3.0 + dot(N, vec3(40.0, 23.0, 31.0)) + salt*50.0), 10.0);
    return tint*26.0*sp*(1.0 + tw);
}
void main(){
    vec3 N = normalize(v_nrm); if (!gl_FrontFacing) N = -N;
    vec3 V = normalize(-v_pos);
    float m = v_mat, nv = max(dot(N, V), 0.0);
    float pulse = 1.0 + 0.8*kick + 0.8*v_w;
    float rim = pow(1.0 - nv, 2.2);
    vec3 col;
    if (m < 0.5) {                                   // dark bark
        col = shade(N, V, vec3(0.16, 0.10, 0.08)*(0.8 + 0.3*n3(v_obj*vec3(40.0, 8.0, 40.0))), 0.8, 0.0);
    } else if (m < 1.5) {                            // petals: translucent pink, deeper at the heart, glowing with the sun behind
        float r = length(v_obj.xz);
        vec3 pc = mix(vec3(1.0, 0.55, 0.70), vec3(1.0, 0.90, 0.94), smoothstep(0.05, 0.8, r/max(0.001, 0.5 + 0.0*v_hue)));
        if (fract(v_hue*3.0) > 0.7) pc = mix(pc, vec3(1.0, 0.97, 0.97), 0.6);
        float back = pow(max(dot(-N, normalize(KEY)), 0.0), 1.3) + 0.6*rim;
        col = shade(N, V, pc, 0.45, 0.0) + pc*(0.10 + 0.9*back)*pulse + glint(N, V, 60.0, v_hue + v_obj.x*10.0, vec3(1.0, 0.95, 0.95))*0.08;
    } else if (m < 2.5) {                            // stamens
        col = shade(N, V, vec3(0.95, 0.35, 0.50), 0.5, 0.0) + vec3(1.0, 0.4, 0.5)*0.1;
    } else if (m < 3.5) {                            // pollen tips
        col = shade(N, V, vec3(1.0, 0.82, 0.25), 0.5, 0.0) + vec3(1.0, 0.8, 0.3)*0.4*pulse;
    } else if (m < 4.5) {                            // koi: white with orange-red (kohaku) or black-and-gold patches, wet and glossy
        float pat = n3(v_obj*4.0 + v_hue*30.0)*0.65 + n3(v_obj*11.0 + v_hue*17.0)*0.35;
        float hv = fract(v_hue*3.0);
        vec3 spotc = hv < 0.45 ? vec3(1.0, 0.25, 0.04) : hv < 0.75 ? vec3(1.0, 0.62, 0.10) : vec3(0.03, 0.03, 0.04);
        vec3 alb = mix(vec3(0.97, 0.95, 0.92), spotc, smoothstep(0.46, 0.52, pat));
        float scale = 0.92 + 0.08*sin(v_obj.x*120.0 + abs(v_obj.y)*80.0);
        col = shade(N, V, alb*scale, 0.18, 0.0) + glint(N, V, 160.0, v_hue, vec3(1.0))*0.9 + alb*rim*0.5*pulse;
    } else if (m < 5.5) {                            // fins: translucent, edged in the koi's colour
        float back = 0.5*rim + pow(max(dot(-N, normalize(KEY)), 0.0), 1.5);
        col = shade(N, V, vec3(1.0, 0.75, 0.6), 0.4, 0.0)*0.6 + vec3(1.0, 0.55, 0.35)*back*0.9;
    } else if (m < 6.5) {                            // eyes
        col = shade(N, V, vec3(0.02), 0.1, 0.0) + glint(N, V, 220.0, v_hue, vec3(1.0));
    } else if (m < 8.5) {                            // origami paper, crisp facets, in a handful of washi colours
        vec3 pc = fract(v_hue*4.0) < 0.25 ? vec3(0.95, 0.35, 0.45) : fract(v_hue*4.0) < 0.5 ? vec3(0.95, 0.85, 0.40) :
                  fract(v_hue*4.0) < 0.75 ? vec3(0.40, 0.70, 0.85) : vec3(0.97, 0.95, 0.92);
        pc *= m < 7.5 ? 1.0 : 0.82;
        float fib = 0.93 + 0.07*n3(v_obj*90.0);
        col = shade(N, V, pc*fib, 0.65, 0.0) + pc*0.12 + pc*rim*0.3;
    } else if (m < 9.5) {                            // weathered granite with moss in the hollows
        float moss = smoothstep(0.55, 0.75, n3(v_obj*9.0))*smoothstep(-0.2, 0.6, N.y);
        vec3 alb = mix(vec3(0.55, 0.55, 0.52)*(0.85 + 0.3*n3(v_obj*40.0)), vec3(0.25, 0.40, 0.15), moss*0.7);
        col = shade(N, V, alb, 0.9, 0.0);
    } else if (m < 10.5) {                           // lantern window: warm paper glow, flickering gently
        col = vec3(1.0, 0.72, 0.38)*(2.2 + 0.6*kick)*(0.9 + 0.1*sin(T*5.0 + v_hue*20.0));
    } else if (m < 11.5) {                           // glazed bonsai pot
        col = shade(N, V, vec3(0.22, 0.28, 0.45), 0.2, 0.0) + glint(N, V, 150.0, v_hue, vec3(1.0))*0.6;
    } else if (m < 12.5) {                           // moss
        col = shade(N, V, vec3(0.20, 0.40, 0.12)*(0.7 + 0.5*n3(v_obj*40.0)), 0.9, 0.0);
    } else if (m < 13.5) {                           // pine needles
        col = shade(N, V, vec3(0.09, 0.30, 0.12)*(0.7 + 0.5*n3(v_obj*50.0)), 0.7, 0.0) + vec3(0.4, 0.7, 0.3)*0.25*rim;
    } else if (m < 14.5) {                           // bamboo: glossy green culms with pale nodes
        float node = smoothstep(0.85, 1.0, abs(sin(v_obj.y*17.4)));
        vec3 alb = mix(vec3(0.42, 0.62, 0.18), vec3(0.75, 0.80, 0.50), node*0.6);
        col = shade(N, V, alb, 0.25, 0.0) + glint(N, V, 90.0, v_hue, vec3(1.0, 1.0, 0.85))*0.4;
    } else if (m < 15.5) {                           // leaves, lit through
        float back = pow(max(dot(-N, normalize(KEY)), 0.0), 1.5) + 0.4*rim;
        col = shade(N, V, vec3(0.25, 0.55, 0.15), 0.45, 0.0) + vec3(0.55, 0.85, 0.25)*back*0.6;
    } else if (m < 16.5) {                           // cast iron with a hobnail texture
        float hob = smoothstep(0.35, 0.0, length(fract(vec2(atan(v_obj.z, v_obj.x)*6.0, v_obj.y*14.0)) - 0.5));
        col = shade(normalize(N + 0.2*hob*N), V, vec3(0.08 + 0.04*hob), 0.5, 0.6) + glint(N, V, 80.0, v_hue + hob, vec3(1.0, 0.9, 0.8))*0.4*hob;
    } else if (m < 17.5) {                           // celadon cup
        col = shade(N, V, vec3(0.75, 0.85, 0.72), 0.2, 0.0) + glint(N, V, 180.0, v_hue, vec3(1.0))*0.6;
    } else if (m < 18.5) {                           // green tea
        col = shade(N, V, vec3(0.45, 0.55, 0.12), 0.05, 0.0) + glint(N, V, 220.0, v_hue, vec3(1.0))*0.8;
    } else if (m < 19.5) {                           // lily pad
        float vein = smoothstep(0.90, 1.0, abs(cos(atan(v_obj.y, v_obj.x)*12.0)));
        col = shade(N, V, mix(vec3(0.12, 0.40, 0.14), vec3(0.25, 0.55, 0.20), vein*0.5), 0.25, 0.0) + glint(N, V, 120.0, v_hue, vec3(1.0))*0.4;
    } else if (m < 20.5) {                           // lotus petals: white flushing to pink at the tips, softly luminous
        vec3 pc = mix(vec3(1.0, 0.95, 0.97), vec3(1.0, 0.45, 0.65), smoothstep(0.0, 0.25, v_obj.y));
        float back = pow(max(dot(-N, normalize(KEY)), 0.0), 1.3) + 0.6*rim;
        col = shade(N, V, pc, 0.45, 0.0) + pc*(0.1 + 0.8*back)*pulse;
    } else {                                         // smooth river stones, faintly wet
        col = shade(N, V, vec3(0.42, 0.42, 0.45)*(0.85 + 0.3*n3(v_obj*6.0 + v_hue*10.0)), 0.40, 0.0) + glint(N, V, 80.0, v_hue, vec3(1.0))*0.15;
    }
    float tcode = floor(v_t*0.5), tamt = v_t - tcode*2.0;
    if (tcode > 0.5) {                               // blossom quilt: each object washed in its quilt colour
        vec3 tc = tcode < 1.5 ? vec3(1.0, 0.55, 0.72) : tcode < 2.5 ? vec3(1.0, 0.85, 0.40) : tcode < 3.5 ? vec3(0.25, 0.32, 0.35) : vec3(1.0, 0.85, 0.92);
        float lum = dot(col, vec3(0.2627, 0.6780, 0.0593));
        tc = tc*tc;
        float gain = tcode < 1.5 ? 1.8 : tcode < 2.5 ? 1.8 : tcode < 3.5 ? 0.45 : 1.6;
        col = mix(col, (tc*(0.15 + 1.0*lum) + tc*rim*(1.2 + 1.2*v_w))*gain, min(1.0, 1.05*tamt));
    }
    float depth = -v_pos.z;
    col = mix(col, c2*3.0 + vec3(0.04, 0.035, 0.045), 0.35*smoothstep(camD + 0.8, camD + 3.5, depth));   // morning mist softens the distance
    frag = vec4(max(col, 0.0), 1.0);     // linear scene light; the post pass grades for SDR or HDR10
}";
    /// <summary>
    /// Builds one oversized triangle from gl_VertexID alone: ids 0, 1 and 2 give (-1,-1), (3,-1)
    /// and (-1,3). That triangle covers the whole clip square, so a three-vertex draw with no
    /// vertex attributes fills the viewport. Any other id falls back to (-1,-1).
    /// </summary>
    public const string BgVS = @"#version 330 core
void main(){ vec2 p = vec2((gl_VertexID == 1) ? 3.0 : -1.0, (gl_VertexID == 2) ? 3.0 : -1.0); gl_Position = vec4(p, 0.0, 1.0); }";

    /// <summary>
    /// Paints in layers, each later one overwriting or blending over the earlier ones: sky
    /// gradient, sun, distant peak, three hill bands, pagoda, mirrored corner branches with
    /// blossoms, drifting petals, then a vignette. q centres the pixel and divides by height, so y
    /// runs from -0.5 to 0.5 and x spans the aspect ratio; at 1920 by 1080, ar is about 1.78 and
    /// the sun sits near x = 0.32. off is subtracted from the window position, so a viewport
    /// starting at off sees its own corner as origin. Petals use a 20-per-unit grid moving with T,
    /// and only cells whose hash exceeds 0.9 draw one.
    /// </summary>
    public const string BgFS = @"#version 330 core
#define PI 3.14159265
uniform vec2 res; uniform float T; uniform vec3 c0, c1, c2;
uniform vec2 off;
out vec4 frag;
float h21(vec2 p){ p = fract(p*vec2(123.34, 456.21)); p += dot(p, p + 45.32); return fract(p.x*p.y); }
float noise(vec2 p){ vec2 i = floor(p), f = fract(p); f = f*f*(3.0 - 2.0*f);
    return mix(mix(h21(i), h21(i + vec2(1, 0)), f.x), mix(h21(i + vec2(0, 1)), h21(i + vec2(1, 1)), f.x), f.y); }
float fbm(vec2 p){ float a = 0.5, s = 0.0; for (int i = 0; i < 4; i++){ s += a*noise(p); p = p*2.03 + 17.1; a *= 0.5; } return s; }
void main(){
    vec2 fc = gl_FragCoord.xy - off;
    vec2 q = (fc - 0.5*res)/res.y;
    float ar = res.x/res.y;
    vec3 hz = mix(c1, vec3(1.0, 0.80, 0.60), 0.5);
    vec3 col = mix(hz*0.45, mix(c0, vec3(0.45, 0.50, 0.85), 0.5)*0.16, smoothstep(-0.10, 0.50, q.y));
    // the rising sun with a wide soft glow
    vec2 sp = vec2(0.18*ar, 0.02);
    float sd = length(q - sp);
    col += vec3(1.0, 0.80, 0.55)*(0.45*exp(-sd*5.0) + 0.25*exp(-sd*14.0));
    col = mix(col, vec3(1.0, 0.92, 0.75)*3.0, smoothstep(0.055, 0.050, sd));
    // a snow-capped peak far away
    float peak = 0.02 + 0.30*(1.0 - smoothstep(0.0, 0.55, abs(q.x + 0.12*ar)*1.4)) - 0.02*fbm(vec2(q.x*8.0, 1.0));
    if (q.y < peak) {
        float snow = smoothstep(peak - 0.07 - 0.03*fbm(vec2(q.x*20.0, 3.0)), peak - 0.05, q.y)*smoothstep(0.12, 0.20, q.y);
        col = mix(mix(c2*3.0, c0*0.18, 0.3) + vec3(0.05, 0.05, 0.09), vec3(0.95, 0.92, 0.95)*0.55, snow);
    }
    // layers of misty hills, lighter with distance
    for (int k = 0; k < 3; k++) {
        float fk = float(k);
        float hgt = -0.06 - 0.10*fk + 0.06*fbm(vec2(q.x*(2.0 + fk) + fk*7.0, fk));
        if (q.y < hgt) col = mix(c2*0.9 + vec3(0.010, 0.016, 0.022)*(1.0 + 0.6*fk), hz*0.22, 0.42 - 0.17*fk);
        col = mix(col, hz*0.40, 0.18*exp(-abs(q.y - hgt)*30.0)*(1.0 - 0.3*fk));
    }
    // a pagoda on the middle ridge
    float px = -0.36*ar;
    for (int t = 0; t < 4; t++) {
        float ft = float(t), y0 = -0.10 + ft*0.045, w = 0.06 - ft*0.010;
        float dx = (q.x - px)/w;
        float roof = y0 + 0.022 - 0.025*dx*dx + 0.02*pow(abs(dx), 6.0);
        if (abs(dx) < 1.1 && q.y < roof && q.y > y0 - 0.03) col = mix(c2*2.5, hz*0.2, 0.3);
    }
    if (abs(q.x - px) < 0.002 && q.y > 0.075 && q.y < 0.12) col = c2*2.5;
    // overhanging cherry branches in the top corners, dotted with blossoms
    for (int s = 0; s < 2; s++) {
        float fs = s == 0 ? -1.0 : 1.0;
        vec2 bq = vec2(q.x*fs, q.y);
        float br = 0.42 - 0.18*(bq.x - 0.5*ar)*(bq.x - 0.5*ar)*0.0 - 0.10*(0.5*ar - bq.x) + 0.02*sin(bq.x*20.0);
        float dist = abs(bq.y - br);
        float thick = 0.010*smoothstep(0.1*ar, 0.5*ar, bq.x);
        if (bq.x > 0.12*ar && dist < thick) col = vec3(0.06, 0.03, 0.04);
        vec2 g = vec2(bq.x*45.0, (bq.y - br)*45.0 + 0.5); vec2 c = floor(g);
        float h = h21(c + fs*9.0);
        if (bq.x > 0.12*ar && abs(c.y) < 1.5 && h > 0.35) {
            vec2 f = fract(g) - 0.5 - (vec2(h21(c + 3.0), h21(c + 5.0)) - 0.5)*0.4;
            float a = atan(f.y, f.x), r = length(f);
            float pet = smoothstep(0.02, 0.0, r - 0.30*(0.65 + 0.35*abs(cos(a*2.5))));
            col = mix(col, mix(vec3(1.0, 0.55, 0.72), vec3(1.0, 0.85, 0.92), h)*0.85, pet);
            col = mix(col, vec3(0.95, 0.35, 0.50)*0.8, smoothstep(0.08, 0.04, r));
        }
    }
    // petals drifting down and turning
    vec2 g = (q + vec2(0.06*sin(T*0.3 + q.y*4.0) + T*0.015, T*0.035))*vec2(20.0, 20.0); vec2 c = floor(g);
    float h = h21(c);
    if (h > 0.90) {
        vec2 f = fract(g) - 0.5 - (vec2(h21(c + 1.1), h21(c + 2.2)) - 0.5)*0.4;
        float ang = T*(0.8 + 1.2*h) + h*20.0;
        vec2 r = mat2(cos(ang), sin(ang), -sin(ang), cos(ang))*f;
        float flip = 0.35 + 0.65*abs(sin(T*1.5 + h*40.0));
        float pe = smoothstep(1.0, 0.8, length(r/vec2(0.10, 0.06*flip)));
        col = mix(col, vec3(1.0, 0.78, 0.86)*(0.7 + 0.5*flip), pe*0.9);
    }
    col *= 1.0 - 0.22*dot(q*0.8, q*0.8);
    frag = vec4(col, 1.0);
}";
    /// <summary>
    /// uv is the pixel position over outRes, flipped vertically when flipY is 1. Bloom mixes
    /// tent-filtered reads at mip levels 3, 4.5 and 6 with weights summing to 1, so the texture
    /// needs mips that deep. With sdr set, a rational filmic curve and 1/2.2 gamma give values from
    /// 0 to 1. Otherwise 1.0 maps to 203 nits, and nits/(1 + nits/(4*peak)) compresses highlights;
    /// at peak 1000, 203 becomes about 193. BT.709 primaries are converted to BT.2020, saturation
    /// is scaled about luminance, values are clipped at peak, and the result is PQ-encoded against
    /// 10000 nits.
    /// </summary>
    public const string PostFS = @"#version 330 core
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

  // P/Invoke declarations for window embedding and the GL context
  internal static class Win {
    /// <summary>
    /// Returns the device context of a window's client area, or zero on failure; each successful
    /// call is meant to be paired with ReleaseDC on the same handle.
    /// </summary>
    [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr h);
    /// <summary>
    /// Returns 1 when the context was released and 0 when it was not.
    /// </summary>
    [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr h, IntPtr dc);
    /// <summary>
    /// Returns the 1-based index of the supported pixel format closest to the descriptor, or 0 on
    /// failure; the match can differ from what was requested.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PFD p);
    /// <summary>
    /// Applies a format index to the DC; a window's pixel format can be set only once, so a second
    /// call on the same window fails.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int f, ref PFD p);
    /// <summary>
    /// Presents the back buffer; this has effect only when the DC's pixel format is
    /// double-buffered.
    /// </summary>
    [DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);
    /// <summary>
    /// Fills RECT with the client area; left and top are always 0, so R and B are the width and
    /// height in pixels.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool GetClientRect(IntPtr h, out RECT r);
    /// <summary>
    /// Reports whether the handle still names an existing window, which shows when a window has
    /// been destroyed.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    /// <summary>
    /// Makes child a child of parent and returns the previous parent handle, or zero on failure.
    /// </summary>
    [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
    /// <summary>
    /// Writes a 32-bit window value, such as the style, at index idx and returns the previous
    /// value; 0 means failure or an old value of 0.
    /// </summary>
    [DllImport("user32.dll")] public static extern int SetWindowLong(IntPtr h, int idx, int v);
    /// <summary>
    /// Reads the 32-bit window value at idx; negative indexes select fields such as the window
    /// style.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr h, int idx);
    /// <summary>
    /// Marks the process as system-DPI aware, so sizes from GetClientRect are in physical pixels
    /// instead of scaled ones.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool SetProcessDPIAware();
    /// <summary>
    /// Sets DPI awareness from a DPI_AWARENESS_CONTEXT pseudo-handle; it fails if awareness was
    /// already set for the process, including by SetProcessDPIAware.
    /// </summary>
    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    /// <summary>
    /// Field order matches the Win32 RECT as left, top, right, bottom in four 32-bit ints, which
    /// the out marshaling relies on.
    /// </summary>
    public struct RECT { public int L, T, R, B; }
    /// <summary>
    /// Mirrors PIXELFORMATDESCRIPTOR field for field; sequential layout gives 2 + 2 + 4 + 20
    /// one-byte fields + 12 = 40 bytes, the size Win32 expects.
    /// </summary>
    public struct PFD {
      /// <summary>
      /// nSize has to hold the struct size, 40, and nVersion is 1 in the Win32 definition.
      /// </summary>
      public ushort nSize, nVersion;
      /// <summary>
      /// Bit flags for drawing to a window, OpenGL support and double buffering; they decide
      /// whether SwapBuffers has a back buffer to present.
      /// </summary>
      public uint dwFlags;
      /// <summary>
      /// Twenty one-byte fields in Win32 order; adding, removing or reordering any of them shifts
      /// every later field and the total size.
      /// </summary>
      public byte iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift,
        cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits,
        cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
      /// <summary>
      /// Three trailing 32-bit masks at offsets 28, 32 and 36, which end the struct at 40 bytes.
      /// </summary>
      public uint dwLayerMask, dwVisibleMask, dwDamageMask;
    }
  }
}
