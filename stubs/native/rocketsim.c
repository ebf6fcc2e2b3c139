/* Stand-in for BeetleballRocketSim.dll, the native RocketSim car simulator the mod loads. This is
   NOT the real simulator: the real one cannot be had here, so this is a plain physics model written
   from the mod's rc_* calls (declared in src/Native.cs; the structs below match src/Values.cs field
   for field): arena triangles, cars on a ray-found ground, boost pads, game-driven balls and beetle
   proxies, all computed from the inputs. Units are the simulator's: 100 per Unity unit, X forward,
   Y right, Z up, 120 ticks a second. Angular velocity w turns a vector v at dv/dt = w x v in these
   axes, so a Unity swizzle keeps its meaning. */
#include <math.h>
#include <stdarg.h>
#include <inttypes.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))
#define DT (1.0f / 120)
#define RIDE 17.0f  /* height of the car origin over the ground when resting on its wheels */
#define CAR_MASS 180.0f
#define BALL_MASS 30.0f

typedef struct { float X, Y, Z; } F3;
typedef struct { float X, Y, Z, W; } F4;
typedef struct { F3 Position, Forward, Right, Up, Velocity, AngularVelocity; } Body;
typedef struct { float Throttle, Steer, Pitch, Yaw, Roll; uint8_t Jump, Boost, Handbrake; } Controls;
typedef struct {
    uint32_t Flags; F3 FlipTorque, ContactNormal; F4 JumpTimers, BoostTimers, ContactTimers;
    uint32_t ContactCar; Controls LastControls; F3 HitRelative, HitPosition, HitVelocity;
    uint64_t HitTick, ExtraHitTick, TicksSinceSet;
} CarDynamics;
typedef struct {
    Body Body; float Boost; uint32_t Flags; uint32_t Wheels; F4 Suspension, Steering;
    CarDynamics Dynamics; F4 Engine, Brake, Lateral, Longitudinal;
} CarState;
typedef struct { F3 Offset, Size, Front, Rear; float FrontRadius, RearRadius; } CarConfig;
typedef struct { F3 Position; float Cooldown; uint32_t Flags; } PadState;
typedef struct { Body Pose; int Kind; F3 HalfSize; float Radius, HalfHeight; } ActorShape;

/* Dynamics.Flags: the car's own jump history, kept in the state so reconcile replays it. */
enum { JUMPED = 1, DOUBLE_JUMPED = 2, FLIPPED = 4, FLIPPING = 8 };

typedef struct { F3 a, e1, e2, n, lo, hi; } Tri;
typedef struct { int id, preset, team; CarState s; Controls in; } Car;
typedef struct { uint64_t id; Body b; float radius; F3 dv, dw; int touch; } Ball;
typedef struct { uint64_t id; Body pose; ActorShape shapes[16]; int count; float mass; F3 af, lf, dv, dw; } Actor;
typedef struct World {
    Tri *tris; int ntris, ctris; Car *cars; int ncars, ccars; Ball *balls; int nballs, cballs;
    Actor *actors; int nactors, cactors; PadState *pads; int npads, cpads;
    uint64_t tick; int nextId;
} World;
typedef struct { F3 c, ax[3]; float e[3]; } Box;

/* Published hitboxes and wheel mounts (left side; the right is mirrored) of the six presets. */
static const CarConfig CONFIGS[6] = {
    {{13.8757f, 0, 20.755f}, {118.0074f, 84.1994f, 36.1591f}, {51.25f, 25.90f, 20.755f}, {-33.75f, 29.50f, 20.755f}, 12.50f, 15.00f}, /* Octane */
    {{9.0f, 0, 15.75f}, {127.9268f, 83.2799f, 31.3f}, {50.30f, 31.10f, 15.75f}, {-34.75f, 33.00f, 15.75f}, 12.00f, 13.50f},             /* Dominus */
    {{9.0086f, 0, 12.0942f}, {128.8198f, 84.6704f, 29.3944f}, {49.97f, 27.80f, 10.0f}, {-35.43f, 20.28f, 10.0f}, 12.50f, 17.00f},       /* Plank */
    {{12.5f, 0, 11.75f}, {131.4924f, 80.521f, 30.3f}, {51.50f, 26.67f, 11.75f}, {-35.75f, 35.00f, 11.75f}, 13.50f, 15.00f},            /* Breakout */
    {{13.8757f, 0, 20.755f}, {127.0192f, 82.1879f, 34.1591f}, {51.25f, 25.90f, 20.755f}, {-34.00f, 29.50f, 20.755f}, 12.50f, 15.00f},  /* Hybrid */
    {{11.3757f, 0, 21.505f}, {120.72f, 76.7103f, 41.6591f}, {51.25f, 25.90f, 21.505f}, {-33.75f, 29.50f, 21.505f}, 15.00f, 15.00f}};  /* Merc */
/* Suspension rest lengths (front, rear): how far a wheel hangs below its mount in the air. */
static const float REST[6][2] = {{38.755f, 37.055f}, {33.95f, 33.85f}, {31.9242f, 27.9242f}, {29.7f, 29.666f}, {38.755f, 37.055f}, {39.505f, 39.505f}};

static __thread char lastError[256];
static int fail(const char *format, ...)
{
    va_list args; va_start(args, format); vsnprintf(lastError, sizeof lastError, format, args); va_end(args);
    return 1;
}
API const char *rc_last_error(void) { return lastError; }

static F3 v3(float x, float y, float z) { F3 r = {x, y, z}; return r; }
static F3 add(F3 a, F3 b) { return v3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
static F3 sub(F3 a, F3 b) { return v3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
static F3 mul(F3 a, float s) { return v3(a.X * s, a.Y * s, a.Z * s); }
static F3 mad(F3 a, F3 b, float s) { return v3(a.X + b.X * s, a.Y + b.Y * s, a.Z + b.Z * s); }
static float dot(F3 a, F3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
static F3 cross(F3 a, F3 b) { return v3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
static float len(F3 a) { return sqrtf(dot(a, a)); }
static F3 norm(F3 a) { float l = len(a); return l > 1e-9f ? mul(a, 1 / l) : v3(0, 0, 0); }
static F3 mask(F3 a, F3 m) { return v3(m.X == 0 ? 0 : a.X, m.Y == 0 ? 0 : a.Y, m.Z == 0 ? 0 : a.Z); }
static F3 cap(F3 a, float most) { float l = len(a); return l > most ? mul(a, most / l) : a; }
static float clampf(float x, float lo, float hi) { return x < lo ? lo : x > hi ? hi : x; }
static float *at(F4 *f, int i) { return &f->X + i; }
/* A direction given in a body's frame (forward, right, up) turned into world axes. */
static F3 toWorld(const Body *b, F3 p) { return add(add(mul(b->Forward, p.X), mul(b->Right, p.Y)), mul(b->Up, p.Z)); }
static F3 turn(F3 v, F3 k, float a) { return add(add(mul(v, cosf(a)), mul(cross(k, v), sinf(a))), mul(k, dot(k, v) * (1 - cosf(a)))); }

/* Makes the basis orthonormal (right = up x forward, up = forward x right); a degenerate one becomes
   the identity, so a default Body from the host is usable. */
static void orthonormal(Body *b)
{
    F3 f = norm(b->Forward), r = norm(cross(b->Up, f));
    if (len(r) < 0.5f) r = norm(sub(b->Right, mul(f, dot(b->Right, f))));
    if (len(f) < 0.5f || len(r) < 0.5f) { f = v3(1, 0, 0); r = v3(0, 1, 0); }
    b->Forward = f; b->Right = r; b->Up = cross(f, r);
}
static void align(Body *b, F3 up)
{
    F3 f = norm(sub(b->Forward, mul(up, dot(b->Forward, up))));
    if (len(f) < 0.5f) f = norm(cross(b->Right, up));
    b->Forward = f; b->Right = cross(up, f); b->Up = up;
}

#define GROW(a, n, c) if ((n) >= (c)) { int nc = (c) ? (c) * 2 : 8; void *p = realloc((a), nc * sizeof *(a)); if (!p) return fail("out of memory"); (a) = p; (c) = nc; }

/* Lookups by id set the error when the id is unknown; a removal moves the last entry into the gap. */
#define BY_ID(T, list, count, Id, Print, remove) \
    static T *find##T(World *w, Id id) { \
        for (int i = 0; i < w->count; i++) if (w->list[i].id == id) return &w->list[i]; \
        fail("unknown " #T " id %" Print, id); return NULL; } \
    API int remove(World *w, Id id) { T *x = find##T(w, id); if (!x) return 1; *x = w->list[--w->count]; return 0; }
BY_ID(Car, cars, ncars, int, "d", rc_car_remove)
BY_ID(Ball, balls, nballs, uint64_t, PRIu64, rc_ball_remove)
BY_ID(Actor, actors, nactors, uint64_t, PRIu64, rc_actor_remove)
#define CAR Car *c = findCar(w, id); if (!c) return 1

/* Bounding boxes first: most triangles are far from any one query. */
static int apart(const Tri *t, F3 lo, F3 hi)
{
    return t->hi.X < lo.X || t->lo.X > hi.X || t->hi.Y < lo.Y || t->lo.Y > hi.Y || t->hi.Z < lo.Z || t->lo.Z > hi.Z;
}
/* Nearest hit of a ray against the two-sided arena triangles, or -1; n faces the ray's origin. */
static float ray(World *w, F3 o, F3 d, float most, F3 *n)
{
    float best = most; int hit = 0; F3 e = mad(o, d, most), lo = v3(fminf(o.X, e.X), fminf(o.Y, e.Y), fminf(o.Z, e.Z)), hi = v3(fmaxf(o.X, e.X), fmaxf(o.Y, e.Y), fmaxf(o.Z, e.Z));
    for (int i = 0; i < w->ntris; i++) {
        Tri *t = &w->tris[i];
        if (apart(t, lo, hi)) continue;
        F3 p = cross(d, t->e2); float det = dot(t->e1, p);
        if (fabsf(det) < 1e-9f) continue;
        F3 q = sub(o, t->a); float u = dot(q, p) / det;
        if (u < 0 || u > 1) continue;
        F3 k = cross(q, t->e1); float v = dot(d, k) / det;
        if (v < 0 || u + v > 1) continue;
        float dist = dot(t->e2, k) / det;
        if (dist >= 0 && dist < best) { best = dist; hit = 1; *n = dot(t->n, d) > 0 ? mul(t->n, -1) : t->n; }
    }
    return hit ? best : -1;
}

/* Closest point of triangle abc to p (Ericson, Real-Time Collision Detection 5.1.5). */
static F3 closest(F3 p, F3 a, F3 b, F3 c)
{
    F3 ab = sub(b, a), ac = sub(c, a), ap = sub(p, a);
    float d1 = dot(ab, ap), d2 = dot(ac, ap);
    if (d1 <= 0 && d2 <= 0) return a;
    F3 bp = sub(p, b); float d3 = dot(ab, bp), d4 = dot(ac, bp);
    if (d3 >= 0 && d4 <= d3) return b;
    float vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) return mad(a, ab, d1 / (d1 - d3));
    F3 cp = sub(p, c); float d5 = dot(ab, cp), d6 = dot(ac, cp);
    if (d6 >= 0 && d5 <= d6) return c;
    float vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) return mad(a, ac, d2 / (d2 - d6));
    float va = d3 * d6 - d5 * d4;
    if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) return mad(b, sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6)));
    float den = 1 / (va + vb + vc);
    return add(a, add(mul(ab, vb * den), mul(ac, vc * den)));
}

static Box carBox(const Car *c)
{
    const CarConfig *k = &CONFIGS[c->preset]; const Body *b = &c->s.Body;
    Box x = {add(b->Position, toWorld(b, k->Offset)), {b->Forward, b->Right, b->Up}, {k->Size.X / 2, k->Size.Y / 2, k->Size.Z / 2}};
    return x;
}
static float extent(const Box *b, F3 l) { return b->e[0] * fabsf(dot(b->ax[0], l)) + b->e[1] * fabsf(dot(b->ax[1], l)) + b->e[2] * fabsf(dot(b->ax[2], l)); }
/* Oriented boxes by separating axes; n (from a to b) and depth give the least push that parts them. */
static int boxBox(const Box *a, const Box *b, F3 *n, float *depth)
{
    F3 d = sub(b->c, a->c); float best = 1e30f;
    for (int i = 0; i < 15; i++) {
        F3 l = i < 3 ? a->ax[i] : i < 6 ? b->ax[i - 3] : cross(a->ax[(i - 6) / 3], b->ax[(i - 6) % 3]);
        float ll = len(l);
        if (ll < 1e-4f) continue;
        l = mul(l, 1 / ll);
        float along = dot(d, l), overlap = extent(a, l) + extent(b, l) - fabsf(along);
        if (overlap < 0) return 0;
        if (overlap < best) { best = overlap; *n = along < 0 ? mul(l, -1) : l; }
    }
    *depth = best; return 1;
}
/* The point of a box nearest p (p itself when inside). */
static F3 nearest(const Box *b, F3 p)
{
    F3 d = sub(p, b->c), q = b->c;
    for (int i = 0; i < 3; i++) q = mad(q, b->ax[i], clampf(dot(d, b->ax[i]), -b->e[i], b->e[i]));
    return q;
}
/* Sphere against a box; n points from the box to the sphere. A centre inside leaves by the nearest face. */
static int sphereBox(const Box *b, F3 p, float r, F3 *n, float *depth)
{
    F3 v = sub(p, nearest(b, p)), d = sub(p, b->c); float dist = len(v), inside = 1e30f; int face = 0;
    if (dist >= r) return 0;
    if (dist > 1e-4f) { *n = mul(v, 1 / dist); *depth = r - dist; return 1; }
    for (int i = 0; i < 3; i++) if (b->e[i] - fabsf(dot(d, b->ax[i])) < inside) { inside = b->e[i] - fabsf(dot(d, b->ax[i])); face = i; }
    *n = dot(d, b->ax[face]) < 0 ? mul(b->ax[face], -1) : b->ax[face]; *depth = r + inside; return 1;
}

static float engine(float speed) { return speed < 1400 ? 1600 - 1440 * speed / 1400 : speed < 1410 ? 16 * (1410 - speed) : 0; }
/* Path curvature per unit of speed: turning gets quicker with speed, then wider near supersonic. */
static float curvature(float speed)
{
    static const float S[] = {0, 500, 1000, 1500, 1750, 2500}, C[] = {0.0069f, 0.00398f, 0.00235f, 0.001375f, 0.0011f, 0.00088f};
    for (int i = 1; i < 6; i++) if (speed < S[i]) return C[i - 1] + (C[i] - C[i - 1]) * (speed - S[i - 1]) / (S[i] - S[i - 1]);
    return C[5];
}

static int canFlip(const CarDynamics *d)
{
    return !(d->Flags & (DOUBLE_JUMPED | FLIPPED)) && (!(d->Flags & JUMPED) || d->JumpTimers.X < 1.25f);
}

/* One tick of one car: ground probe, driving or air control, jump and flip, boost, motion. */
static void drive(World *w, Car *c, int unlimited)
{
    CarState *s = &c->s; Body *b = &s->Body; CarDynamics *d = &s->Dynamics;
    Controls in = c->in; int edge = in.Jump && !d->LastControls.Jump;
    const CarConfig *k = &CONFIGS[c->preset];
    F3 n = v3(0, 0, 1);
    /* The probe starts above the car so a fast fall cannot step past the surface in one tick; a hit
       above the car's origin counts only as far as this tick's fall could have carried it through. */
    float t = ray(w, mad(b->Position, b->Up, 30), mul(b->Up, -1), 30 + RIDE + 60, &n);
    if (t >= 0 && t < 28 - fmaxf(0, -dot(b->Velocity, b->Up)) * DT) t = -1;
    float height = t >= 0 ? (t - 30) * dot(b->Up, n) : 1e30f;
    int ground = t >= 0 && height <= RIDE + 4 && dot(b->Up, n) > 0.5f && dot(b->Velocity, n) < 100;
    int boosting = in.Boost && (unlimited || s->Boost > 0);
    float fs = dot(b->Velocity, b->Forward), speed = fabsf(fs), acc = 0, brake = 0, lateral = 0;
    if (ground) {
        b->Position = mad(b->Position, n, RIDE - height);
        align(b, n);
        float into = dot(b->Velocity, n);
        if (into < 0) b->Velocity = mad(b->Velocity, n, -into);
        d->Flags = 0;
        float throttle = boosting ? 1 : in.Throttle, ls = dot(b->Velocity, b->Right);
        if (fabsf(throttle) > 0.01f) { if (fs * throttle < 0 && speed > 1) brake = 3500; else acc = throttle * engine(speed); }
        else brake = 525;
        fs -= copysignf(fminf(speed, brake * DT), fs);
        fs += acc * DT;
        lateral = ls * fminf(1, (in.Handbrake ? 1.5f : 15) * DT);
        b->Velocity = add(add(mul(b->Forward, fs), mul(b->Right, ls - lateral)), mul(n, fmaxf(0, dot(b->Velocity, n))));
        b->AngularVelocity = mul(b->Up, in.Steer * curvature(speed) * fs * (in.Handbrake ? 1.4f : 1));
        if (edge) { b->Velocity = mad(b->Velocity, b->Up, 291.667f); d->Flags = JUMPED; d->JumpTimers.X = 0; ground = 0; }
    } else {
        if (d->Flags & JUMPED) d->JumpTimers.X += DT;
        b->Velocity.Z -= 650 * DT;
        if (edge && canFlip(d)) {
            float dx = -in.Pitch, dy = in.Yaw + in.Roll, dl = sqrtf(dx * dx + dy * dy);
            if (fabsf(in.Pitch) + fabsf(in.Yaw) + fabsf(in.Roll) >= 0.5f && dl > 0.1f) {
                dx /= dl; dy /= dl;
                F3 f = norm(v3(b->Forward.X, b->Forward.Y, 0)), r = norm(v3(b->Right.X, b->Right.Y, 0));
                if (len(f) < 0.5f) { f = b->Forward; r = b->Right; }
                b->Velocity = add(b->Velocity, mul(add(mul(f, dx), mul(r, dy)), 500));
                /* A dodge turns once around (front flip about Right, side flip about -Forward) at the 5.5 rad/s cap. */
                d->FlipTorque = mul(sub(mul(b->Right, dx), mul(b->Forward, dy)), 5.5f);
                d->Flags |= FLIPPED | FLIPPING; d->JumpTimers.Y = 0;
            } else { b->Velocity = mad(b->Velocity, b->Up, 291.667f); d->Flags |= DOUBLE_JUMPED; }
        }
        if (d->Flags & FLIPPING) {
            d->JumpTimers.Y += DT;
            b->AngularVelocity = d->FlipTorque;
            if (d->JumpTimers.Y >= 6.2831853f / 5.5f) { d->Flags &= ~FLIPPING; b->AngularVelocity = v3(0, 0, 0); }
        } else {
            F3 target = add(add(mul(b->Right, -in.Pitch * 5.5f), mul(b->Up, in.Yaw * 5.5f)), mul(b->Forward, -in.Roll * 5.5f));
            b->AngularVelocity = cap(mad(b->AngularVelocity, sub(target, b->AngularVelocity), fminf(1, 10 * DT)), 5.5f);
        }
    }
    if (boosting) { b->Velocity = mad(b->Velocity, b->Forward, 991.667f * DT); s->Boost = unlimited ? s->Boost : fmaxf(0, s->Boost - 33.3f * DT); }
    b->Velocity = cap(b->Velocity, 2300);
    b->Position = mad(b->Position, b->Velocity, DT);
    float spin = len(b->AngularVelocity);
    if (spin > 1e-6f) {
        F3 axis = mul(b->AngularVelocity, 1 / spin);
        b->Forward = turn(b->Forward, axis, spin * DT); b->Up = turn(b->Up, axis, spin * DT);
    }
    orthonormal(b);
    s->Flags = (ground ? 1u : 0) | (len(b->Velocity) >= 2200 ? 2u : 0) | (ground || canFlip(d) ? 4u : 0) | (boosting ? 8u : 0);
    /* Wheels: a ray down from each mount gives how far the wheel hangs below it. */
    float steer = in.Steer * atanf((k->Front.X - k->Rear.X) * curvature(fabsf(fs)));
    for (int i = 0; i < 4; i++) {
        F3 m = i < 2 ? k->Front : k->Rear; float radius = i < 2 ? k->FrontRadius : k->RearRadius, rest = REST[c->preset][i / 2];
        if (i % 2) m.Y = -m.Y;
        F3 wn, mount = add(b->Position, toWorld(b, m));
        float hit = height < RIDE + 80 ? ray(w, mad(mount, b->Up, 10), mul(b->Up, -1), rest + radius + 12, &wn) : -1;
        int touching = hit >= 0 && hit - 10 <= rest + radius + 1;
        *at(&s->Suspension, i) = touching ? clampf(hit - 10 - radius, 0, rest) : rest; *at(&s->Steering, i) = i < 2 ? steer : 0;
    }
    d->LastControls = in;
}

/* The hitbox against the arena: pushed out of any triangle it overlaps, to the side it came from. */
static void arena(World *w, Car *c)
{
    Body *b = &c->s.Body; Box x = carBox(c);
    float reach = sqrtf(x.e[0] * x.e[0] + x.e[1] * x.e[1] + x.e[2] * x.e[2]);
    for (int i = 0; i < w->ntris; i++) {
        Tri *t = &w->tris[i];
        if (apart(t, mad(x.c, v3(1, 1, 1), -reach), mad(x.c, v3(1, 1, 1), reach))) continue;
        F3 n = t->n; float side = dot(sub(x.c, t->a), n);
        if (side - dot(b->Velocity, n) * DT < 0) { n = mul(n, -1); side = -side; }
        float r = extent(&x, n);
        if (side >= r || side <= -r) continue;
        F3 q = sub(closest(x.c, t->a, add(t->a, t->e1), add(t->a, t->e2)), x.c);
        if (fabsf(dot(q, x.ax[0])) > x.e[0] + 1 || fabsf(dot(q, x.ax[1])) > x.e[1] + 1 || fabsf(dot(q, x.ax[2])) > x.e[2] + 1) continue;
        b->Position = mad(b->Position, n, r - side); x.c = mad(x.c, n, r - side);
        float into = dot(b->Velocity, n);
        if (into < 0) b->Velocity = mad(b->Velocity, n, -into);
    }
}

static void bump(Car *a, Car *b)
{
    Box x = carBox(a), y = carBox(b); F3 n; float depth;
    if (!boxBox(&x, &y, &n, &depth)) return;
    a->s.Body.Position = mad(a->s.Body.Position, n, -depth / 2); b->s.Body.Position = mad(b->s.Body.Position, n, depth / 2);
    float closing = dot(sub(a->s.Body.Velocity, b->s.Body.Velocity), n);
    if (closing <= 0) return;
    /* Equal masses: the velocities along the contact normal are exchanged. */
    a->s.Body.Velocity = mad(a->s.Body.Velocity, n, -closing); b->s.Body.Velocity = mad(b->s.Body.Velocity, n, closing);
}

static void hitBall(Car *c, Ball *ball)
{
    Body *b = &c->s.Body; Box x = carBox(c); F3 n; float depth;
    if (!sphereBox(&x, ball->b.Position, ball->radius, &n, &depth)) return;
    ball->b.Position = mad(ball->b.Position, n, depth);
    F3 contact = mad(ball->b.Position, n, -ball->radius);
    F3 relative = sub(add(b->Velocity, cross(b->AngularVelocity, sub(contact, b->Position))), ball->b.Velocity);
    float closing = dot(relative, n);
    if (closing <= 0) return;
    /* Momentum exchange at restitution 0.6, plus a push from the car's centre like the game's extra hit. */
    F3 from = norm(sub(ball->b.Position, x.c)); from.Z *= 0.35f;
    F3 dv = add(mul(n, 1.6f * closing * CAR_MASS / (CAR_MASS + BALL_MASS)), mul(norm(from), 0.3f * closing));
    F3 tangent = mad(relative, n, -closing);
    F3 dw = mul(cross(tangent, n), 0.5f / ball->radius);
    ball->b.Velocity = add(ball->b.Velocity, dv); ball->b.AngularVelocity = add(ball->b.AngularVelocity, dw);
    ball->dv = add(ball->dv, dv); ball->dw = add(ball->dw, dw); ball->touch = c->id;
    b->Velocity = mad(b->Velocity, dv, -BALL_MASS / CAR_MASS);
}

static void pushActor(Car *c, Actor *a)
{
    Body *b = &c->s.Body; Box x = carBox(c);
    for (int i = 0; i < a->count; i++) {
        ActorShape *sh = &a->shapes[i]; F3 n, centre = add(a->pose.Position, toWorld(&a->pose, sh->Pose.Position)); float depth; int hit;
        if (sh->Kind == 0) {
            Box y = {centre, {toWorld(&a->pose, sh->Pose.Forward), toWorld(&a->pose, sh->Pose.Right), toWorld(&a->pose, sh->Pose.Up)}, {sh->HalfSize.X, sh->HalfSize.Y, sh->HalfSize.Z}};
            hit = boxBox(&x, &y, &n, &depth);
        } else {
            /* A capsule is the sphere on its axis (the shape's Up) nearest the car. */
            if (sh->Kind == 2) { F3 axis = toWorld(&a->pose, sh->Pose.Up); centre = mad(centre, axis, clampf(dot(sub(x.c, centre), axis), -sh->HalfHeight, sh->HalfHeight)); }
            hit = sphereBox(&x, centre, sh->Radius, &n, &depth);
        }
        if (!hit) continue;
        b->Position = mad(b->Position, n, -depth);
        float closing = dot(sub(b->Velocity, a->pose.Velocity), n);
        if (closing > 0) {
            float impulse = 1.3f * closing * CAR_MASS * a->mass / (CAR_MASS + a->mass);
            F3 dv = mask(mul(n, impulse / a->mass), a->lf), arm = sub(nearest(&x, centre), a->pose.Position);
            float reach = fmaxf(len(arm), 30);
            F3 dw = mask(cap(mul(cross(arm, n), impulse / (0.4f * a->mass * reach * reach)), 10), a->af);
            a->pose.Velocity = add(a->pose.Velocity, dv); a->pose.AngularVelocity = add(a->pose.AngularVelocity, dw);
            a->dv = add(a->dv, dv); a->dw = add(a->dw, dw);
            b->Velocity = mad(b->Velocity, n, -impulse / CAR_MASS);
        }
        return;
    }
}

static void advance(World *w, int unlimited)
{
    for (int i = 0; i < w->ncars; i++) drive(w, &w->cars[i], unlimited);
    for (int i = 0; i < w->ncars; i++) arena(w, &w->cars[i]);
    for (int i = 0; i < w->ncars; i++) for (int j = i + 1; j < w->ncars; j++) bump(&w->cars[i], &w->cars[j]);
    for (int i = 0; i < w->ncars; i++) {
        Car *c = &w->cars[i];
        for (int j = 0; j < w->nballs; j++) hitBall(c, &w->balls[j]);
        for (int j = 0; j < w->nactors; j++) pushActor(c, &w->actors[j]);
    }
    for (int p = 0; p < w->npads; p++) {
        PadState *pad = &w->pads[p]; int large = (pad->Flags & 2) != 0;
        if (!(pad->Flags & 1)) { pad->Cooldown -= DT; if (pad->Cooldown > 0) continue; pad->Cooldown = 0; pad->Flags |= 1; }
        for (int i = 0; i < w->ncars; i++) {
            CarState *s = &w->cars[i].s; F3 d = sub(s->Body.Position, pad->Position);
            if (s->Boost >= 100 || sqrtf(d.X * d.X + d.Y * d.Y) > (large ? 208 : 144) || fabsf(d.Z) > 165) continue;
            s->Boost = large ? 100 : fminf(100, s->Boost + 12);
            pad->Cooldown = large ? 10 : 4; pad->Flags &= ~1u;
            break;
        }
    }
    /* The game simulates balls and beetles itself: here they only carry on with their velocity. */
    for (int i = 0; i < w->nballs; i++) w->balls[i].b.Position = mad(w->balls[i].b.Position, w->balls[i].b.Velocity, DT);
    for (int i = 0; i < w->nactors; i++) w->actors[i].pose.Position = mad(w->actors[i].pose.Position, w->actors[i].pose.Velocity, DT);
    w->tick++;
}

API int rc_world_create(World **world)
{
    World *w = calloc(1, sizeof *w);
    if (!w) return fail("out of memory");
    w->nextId = 1;
    *world = w; return 0;
}
API int rc_world_destroy(World *w)
{
    free(w->tris); free(w->cars); free(w->balls); free(w->actors); free(w->pads); free(w);
    return 0;
}
API int rc_world_step(World *w, int ticks, int unlimitedBoost)
{
    for (int i = 0; i < ticks; i++) advance(w, unlimitedBoost != 0);
    return 0;
}
API int rc_mesh_add(World *w, const F3 *vertices, int vertexCount, const int *indices, int indexCount)
{
    (void)vertexCount; /* the indices say which vertices are used */
    for (int i = 0; i < indexCount; i += 3) {
        F3 a = vertices[indices[i]], b = vertices[indices[i + 1]], c = vertices[indices[i + 2]];
        Tri t = {a, sub(b, a), sub(c, a), norm(cross(sub(b, a), sub(c, a))),
            {fminf(a.X, fminf(b.X, c.X)), fminf(a.Y, fminf(b.Y, c.Y)), fminf(a.Z, fminf(b.Z, c.Z))},
            {fmaxf(a.X, fmaxf(b.X, c.X)), fmaxf(a.Y, fmaxf(b.Y, c.Y)), fmaxf(a.Z, fmaxf(b.Z, c.Z))}};
        if (len(t.n) < 0.5f) continue;
        GROW(w->tris, w->ntris, w->ctris);
        w->tris[w->ntris++] = t;
    }
    return 0;
}
API int rc_config(int preset, CarConfig *config) { *config = CONFIGS[preset]; return 0; }
API int rc_car_add(World *w, int preset, int team, CarState state, int *id)
{
    orthonormal(&state.Body);
    GROW(w->cars, w->ncars, w->ccars);
    Car *c = &w->cars[w->ncars++];
    memset(c, 0, sizeof *c);
    c->id = w->nextId++; c->preset = preset; c->team = team; c->s = state;
    *id = c->id; return 0;
}
API int rc_car_input(World *w, int id, Controls controls) { CAR; c->in = controls; return 0; }
API int rc_car_state(World *w, int id, CarState *state) { CAR; *state = c->s; return 0; }
API int rc_car_reconcile(World *w, int id, CarState state, uint64_t tick)
{
    CAR;
    orthonormal(&state.Body);
    c->s = state; w->tick = tick; return 0;
}
API int rc_car_reset(World *w, int id, CarState state)
{
    CAR;
    orthonormal(&state.Body);
    /* The held controls stay as the last ones, so a jump held through a reset does not fire. */
    memset(&state.Dynamics, 0, sizeof state.Dynamics);
    state.Dynamics.LastControls = c->in;
    c->s = state; return 0;
}
API int rc_car_correct(World *w, int id, CarState state)
{
    CAR;
    orthonormal(&state.Body);
    state.Dynamics = c->s.Dynamics; c->s = state; return 0;
}
API int rc_pad_add(World *w, F3 position, int large)
{
    GROW(w->pads, w->npads, w->cpads);
    PadState pad = {position, 0, large ? 3u : 1u};
    w->pads[w->npads++] = pad; return 0;
}
API int rc_pad_clear(World *w) { w->npads = 0; return 0; }
API int rc_pad_count(World *w, int *count) { *count = w->npads; return 0; }
API int rc_pad_get(World *w, int index, PadState *pad) { *pad = w->pads[index]; return 0; }
API int rc_pad_set(World *w, int index, PadState pad)
{
    w->pads[index].Cooldown = fmaxf(0, pad.Cooldown); w->pads[index].Flags = pad.Flags & 3u; return 0;
}
/* Balls and actors are set by id every step: the entry with the id, or a new zeroed one. */
#define SET(T, x, list, n, size) T *x = NULL; \
    for (int i = 0; i < w->n; i++) if (w->list[i].id == id) x = &w->list[i]; \
    if (!x) { GROW(w->list, w->n, w->size); x = &w->list[w->n++]; memset(x, 0, sizeof *x); x->id = id; }
/* Hands out the velocity change gathered since the last call and starts gathering anew. */
#define DELTA(T, name) API int name(World *w, uint64_t id, F3 *force, F3 *torque) { \
    T *x = find##T(w, id); if (!x) return 1; \
    *force = x->dv; *torque = x->dw; x->dv = x->dw = v3(0, 0, 0); return 0; }
API int rc_ball_set(World *w, uint64_t id, Body body, float radius)
{
    SET(Ball, ball, balls, nballs, cballs);
    orthonormal(&body);
    ball->b = body; ball->radius = radius; return 0;
}
API int rc_ball_get(World *w, uint64_t id, Body *body)
{
    Ball *ball = findBall(w, id); if (!ball) return 1;
    *body = ball->b; return 0;
}
DELTA(Ball, rc_ball_delta)
API int rc_ball_touch(World *w, uint64_t id)
{
    Ball *ball = findBall(w, id);
    return ball ? ball->touch : 0;
}
API int rc_actor_set(World *w, uint64_t id, Body pose, const ActorShape *shapes, int count, float mass, F3 angularFree, F3 linearFree)
{
    SET(Actor, a, actors, nactors, cactors);
    orthonormal(&pose);
    a->pose = pose; a->count = count; a->mass = mass; a->af = angularFree; a->lf = linearFree;
    memcpy(a->shapes, shapes, count * sizeof *shapes); return 0;
}
DELTA(Actor, rc_actor_delta)
