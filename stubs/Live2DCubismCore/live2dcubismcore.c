/*
 * Stand-in for the native Cubism Core library, which is closed and not served here. It exports the
 * entry points that CubismCoreBindings.cs declares and reads a plain-text stand-in moc, not the
 * real binary one. The stand-in moc: one record a line, numbers in invariant form, lines starting
 * with # ignored, the text ending at the first zero byte or at the size given:
 *   MOC3 5                           header: magic and moc version (first line)
 *   canvas 800 600 400 300 100       width px, height px, origin x px, origin y px, pixels per unit
 *   parameter ParamAngleX -30 30 0   id, minimum, maximum, default
 *   part PartHead                    id
 *   drawable Face 0 0 0 500 1        id, part index, texture index, constant flags, draw order, opacity
 *   vertices -1 1 0 0  1 1 1 0 ...   x y u v per vertex (model units, y up; uv 0..1)
 *   indices 0 1 2                    triangle list (ushort)
 *   masks 3                          optional: indices of the drawables that mask this one
 *   bind 0 0.01 0                    optional, repeatable: parameter index, dx, dy per unit of its value
 * vertices / indices / masks / bind lines belong to the drawable line above them.
 * csmUpdateModel moves each vertex by the sum of value * (dx, dy) over its drawable's binds, from
 * the base vertices; a drawable's opacity is its own times its part's.
 * csmReviveMocInPlace writes the size given (uint32) over the magic, already checked, so that the
 * moc handle (the buffer itself) knows where its text ends. The model block holds a Model
 * header followed by every array, each 16-byte aligned.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct { float X, Y; } csmVector2;
typedef struct { float X, Y, Z, W; } csmVector4;
typedef struct { int p; float dx, dy; } Bind;
typedef void (*csmLogFunction)(const char *message);
typedef struct { int np, nt, nd, chars, nv, ni, nm, nb; } Counts;

typedef struct {
    csmVector2 size, origin;
    float ppu;
    int np, nt, nd, updated;
    char **pid, **tid, **did, *chars;
    float *pval, *pmin, *pmax, *pdef, *top, *bop, *op;
    int *dpart, *dtex, *dord, *dren, *vc, *ic, *mc, *bc, **msk, *pmsk;
    unsigned char *cf, *df;
    csmVector2 **pos, **uv, **base, *ppos, *puv, *pbase;
    unsigned short **idx, *pidx;
    Bind **bnd, *pbnd;
    csmVector4 *mul, *scr;
} Model;

typedef struct { const char *p, *e; } Line;

static csmLogFunction logfn;

static int say(int line, const char *msg)
{
    char b[128];
    if (logfn) {
        snprintf(b, sizeof b, "moc line %d: %s", line, msg);
        logfn(b);
    }
    return 0;
}

/* Next whitespace-separated token of the line into w (64 bytes): its length, 0 at the end, -1 if too long. */
static int tok(Line *s, char *w)
{
    int n = 0;
    while (s->p < s->e && (*s->p == ' ' || *s->p == '\t' || *s->p == '\r')) s->p++;
    while (s->p < s->e && *s->p != ' ' && *s->p != '\t' && *s->p != '\r') {
        if (n == 63) return -1;
        w[n++] = *s->p++;
    }
    w[n] = 0;
    return n;
}

/* Invariant decimal number: [sign] digits [. digits] [e [sign] digits]. */
static int fnum(const char *w, double *v)
{
    double x = 0, f = 1;
    int sg = 1, dig = 0, e = 0, es = 1;
    if (*w == '-' || *w == '+') sg = *w++ == '-' ? -1 : 1;
    for (; *w >= '0' && *w <= '9'; w++, dig++) x = x * 10 + (*w - '0');
    if (*w == '.')
        for (w++; *w >= '0' && *w <= '9'; w++, dig++) x += (*w - '0') * (f /= 10);
    if (!dig) return 0;
    if (*w == 'e' || *w == 'E') {
        w++;
        if (*w == '-' || *w == '+') es = *w++ == '-' ? -1 : 1;
        if (*w < '0' || *w > '9') return 0;
        for (; *w >= '0' && *w <= '9'; w++) e = e < 1000 ? e * 10 + (*w - '0') : e;
        for (; e > 0; e--) x = es > 0 ? x * 10 : x / 10;
    }
    *v = sg * x;
    return *w == 0;
}

static int nums(Line *s, double *a, int n)
{
    char w[64];
    for (int i = 0; i < n; i++)
        if (tok(s, w) <= 0 || !fnum(w, &a[i])) return 0;
    return 1;
}

static int isint(double v) { return v >= -2147483648.0 && v <= 2147483647.0 && v == (double)(int)v; }

/* The header's version, 0 when the magic is wrong. */
static unsigned version(const char *t, unsigned size)
{
    const char *e = memchr(t, 0, size);
    char w[64];
    double v;
    Line s = { t, e ? e : t + size };
    if ((e = memchr(t, '\n', s.e - t))) s.e = e;
    if (tok(&s, w) <= 0 || strcmp(w, "MOC3") || !nums(&s, &v, 1) || !isint(v) || v < 1 || tok(&s, w)) return 0;
    return (unsigned)v;
}

#define FAIL(msg) return say(line, msg)
#define END if (tok(&s, w)) FAIL("unexpected text at end of line")
#define ID(arr, i) do { if (tok(&s, w) <= 0) FAIL("missing id"); \
    if (m) { m->arr[i] = strcpy(m->chars + c->chars, w); } c->chars += (int)strlen(w) + 1; } while (0)
#define CLOSE if (d >= 0 && dmax >= dv) { line = iline; FAIL("triangle index out of range"); }

/*
 * Walks the text (after the header line) counting records into c. With lim (the counts of an
 * earlier walk) it also checks indices against them; with m it fills the model's arrays.
 */
static int parse(const char *t, unsigned size, const Counts *lim, Counts *c, Model *m)
{
    const char *p = t + 4, *end = memchr(p, 0, size - 4), *q;
    char w[64];
    double a[6], v;
    int line = 0, d = -1, iline = 0, dv = 0, dmax = -1, k;
    memset(c, 0, sizeof *c);
    if (!end) end = t + size;
    for (; p < end; p = q + 1) {
        Line s;
        if (!(q = memchr(p, '\n', end - p))) q = end;
        s.p = p, s.e = q;
        if (++line == 1 || !(k = tok(&s, w)) || w[0] == '#') continue;
        if (k < 0) FAIL("token too long");
        if (!strcmp(w, "canvas")) {
            if (!nums(&s, a, 5)) FAIL("bad canvas");
            END;
            if (m) {
                m->size.X = (float)a[0], m->size.Y = (float)a[1];
                m->origin.X = (float)a[2], m->origin.Y = (float)a[3], m->ppu = (float)a[4];
            }
        } else if (!strcmp(w, "parameter")) {
            ID(pid, c->np);
            if (!nums(&s, a, 3)) FAIL("bad parameter");
            END;
            if (m) m->pmin[c->np] = (float)a[0], m->pmax[c->np] = (float)a[1], m->pdef[c->np] = (float)a[2];
            c->np++;
        } else if (!strcmp(w, "part")) {
            ID(tid, c->nt);
            END;
            c->nt++;
        } else if (!strcmp(w, "drawable")) {
            CLOSE;
            d = c->nd, dv = 0, dmax = -1;
            ID(did, d);
            if (!nums(&s, a, 5) || !isint(a[0]) || !isint(a[1]) || !isint(a[2]) || !isint(a[3])
                || a[2] < 0 || a[2] > 255) FAIL("bad drawable");
            END;
            if (a[0] < 0 || (lim && a[0] >= lim->nt)) FAIL("part index out of range");
            if (a[1] < 0) FAIL("texture index out of range");
            if (m) {
                m->dpart[d] = (int)a[0], m->dtex[d] = (int)a[1], m->cf[d] = (unsigned char)a[2];
                m->dord[d] = (int)a[3], m->bop[d] = (float)a[4];
                m->base[d] = m->pbase + c->nv, m->uv[d] = m->puv + c->nv, m->pos[d] = m->ppos + c->nv;
                m->idx[d] = m->pidx + c->ni, m->msk[d] = m->pmsk + c->nm, m->bnd[d] = m->pbnd + c->nb;
            }
            c->nd++;
        } else if (d < 0) {
            FAIL("record before any drawable");
        } else if (!strcmp(w, "vertices")) {
            for (k = 0; (k = tok(&s, w)) > 0; c->nv++) {
                if (!fnum(w, &a[0]) || !nums(&s, a + 1, 3)) FAIL("bad vertices");
                if (m) {
                    m->pbase[c->nv].X = (float)a[0], m->pbase[c->nv].Y = (float)a[1];
                    m->puv[c->nv].X = (float)a[2], m->puv[c->nv].Y = (float)a[3];
                    m->vc[d]++;
                }
                dv++;
            }
            if (k < 0) FAIL("token too long");
        } else if (!strcmp(w, "indices")) {
            int n = 0;
            for (k = 0; (k = tok(&s, w)) > 0; c->ni++, n++) {
                if (!fnum(w, &v) || !isint(v) || v < 0 || v > 65535) FAIL("bad index");
                if (m) m->pidx[c->ni] = (unsigned short)v, m->ic[d]++;
                if (v > dmax) dmax = (int)v, iline = line;
            }
            if (k < 0) FAIL("token too long");
            if (n % 3) FAIL("indices are not whole triangles");
        } else if (!strcmp(w, "masks")) {
            for (k = 0; (k = tok(&s, w)) > 0; c->nm++) {
                if (!fnum(w, &v) || !isint(v)) FAIL("bad mask");
                if (v < 0 || (lim && v >= lim->nd)) FAIL("mask index out of range");
                if (m) m->pmsk[c->nm] = (int)v, m->mc[d]++;
            }
            if (k < 0) FAIL("token too long");
        } else if (!strcmp(w, "bind")) {
            if (!nums(&s, a, 3) || !isint(a[0])) FAIL("bad bind");
            END;
            if (a[0] < 0 || (lim && a[0] >= lim->np)) FAIL("bind parameter index out of range");
            if (m) {
                m->pbnd[c->nb].p = (int)a[0], m->pbnd[c->nb].dx = (float)a[1], m->pbnd[c->nb].dy = (float)a[2];
                m->bc[d]++;
            }
            c->nb++;
        } else {
            FAIL("unknown record");
        }
    }
    CLOSE;
    return 1;
}

/* Assigns the model's arrays from block address b (when m is the model there); returns the size. */
static unsigned layout(const Counts *c, Model *m, uintptr_t b)
{
    unsigned o = (sizeof(Model) + 15) & ~15u;
#define T(f, n) (m->f = (void *)(b + o), o = (o + (unsigned)sizeof(*m->f) * (unsigned)(n) + 15) & ~15u)
    T(pid, c->np), T(pval, c->np), T(pmin, c->np), T(pmax, c->np), T(pdef, c->np);
    T(tid, c->nt), T(top, c->nt);
    T(did, c->nd), T(dpart, c->nd), T(dtex, c->nd), T(cf, c->nd), T(df, c->nd), T(dord, c->nd);
    T(dren, c->nd), T(bop, c->nd), T(op, c->nd), T(vc, c->nd), T(ic, c->nd), T(mc, c->nd);
    T(bc, c->nd), T(pos, c->nd), T(uv, c->nd), T(base, c->nd), T(idx, c->nd), T(msk, c->nd);
    T(bnd, c->nd), T(mul, c->nd), T(scr, c->nd);
    T(ppos, c->nv), T(puv, c->nv), T(pbase, c->nv), T(pidx, c->ni), T(pmsk, c->nm), T(pbnd, c->nb);
    T(chars, c->chars);
#undef T
    return o;
}

/* Both walks: syntax and counts, then indices against the counts. */
static int check(const char *t, unsigned size, Counts *c)
{
    Counts all;
    return parse(t, size, NULL, &all, NULL) && parse(t, size, &all, c, NULL);
}

unsigned csmGetVersion(void) { return 0x05000000; }
unsigned csmGetLatestMocVersion(void) { return 5; }
void csmSetLogFunction(csmLogFunction f) { logfn = f; }

unsigned csmGetMocVersion(const void *address, unsigned size) { return version(address, size); }

int csmHasMocConsistency(void *address, unsigned size)
{
    Counts c;
    if (!version(address, size)) return say(1, "bad header, expected MOC3 <version>");
    return check(address, size, &c);
}

void *csmReviveMocInPlace(void *address, unsigned size)
{
    if (!csmHasMocConsistency(address, size)) return NULL;
    *(uint32_t *)address = size;
    return address;
}

unsigned csmGetSizeofModel(const void *moc)
{
    Counts c;
    Model dummy;
    parse(moc, *(const uint32_t *)moc, NULL, &c, NULL);
    return layout(&c, &dummy, 0);
}

void csmUpdateModel(void *model)
{
    Model *m = model;
    for (int d = 0; d < m->nd; d++) {
        float op = m->bop[d] * m->top[m->dpart[d]];
        unsigned char f = m->df[d], vis = op > 0;
        if (!m->updated || op != m->op[d]) f |= 0x04;
        if (!m->updated || vis != (f & 0x01)) f |= 0x02;
        f = (unsigned char)((f & ~0x01) | vis);
        m->op[d] = op;
        for (int i = 0; i < m->vc[d]; i++) {
            csmVector2 p = m->base[d][i];
            for (int b = 0; b < m->bc[d]; b++) {
                Bind *k = &m->bnd[d][b];
                p.X += m->pval[k->p] * k->dx, p.Y += m->pval[k->p] * k->dy;
            }
            if (!m->updated || p.X != m->pos[d][i].X || p.Y != m->pos[d][i].Y) f |= 0x20;
            m->pos[d][i] = p;
        }
        m->df[d] = f;
    }
    for (int d = 0; d < m->nd; d++) {
        int r = 0;
        for (int j = 0; j < m->nd; j++)
            r += m->dord[j] < m->dord[d] || (m->dord[j] == m->dord[d] && j < d);
        m->dren[d] = r;
    }
    m->updated = 1;
}

void csmResetDrawableDynamicFlags(void *model)
{
    Model *m = model;
    for (int d = 0; d < m->nd; d++) m->df[d] &= 0x01;
}

void *csmInitializeModelInPlace(const void *moc, void *address, unsigned size)
{
    Counts c, filled;
    Model *m = address;
    const char *t = moc;
    unsigned tsize = *(const uint32_t *)moc;
    parse(t, tsize, NULL, &c, NULL);
    if (size < layout(&c, m, (uintptr_t)address)) return NULL;
    memset(address, 0, size);
    layout(&c, m, (uintptr_t)address);
    parse(t, tsize, &c, &filled, m);
    m->np = c.np, m->nt = c.nt, m->nd = c.nd;
    for (int i = 0; i < c.np; i++) m->pval[i] = m->pdef[i];
    for (int i = 0; i < c.nt; i++) m->top[i] = 1;
    for (int d = 0; d < c.nd; d++) {
        m->mul[d] = (csmVector4){ 1, 1, 1, 1 };
        m->scr[d] = (csmVector4){ 0, 0, 0, 1 };
    }
    /* Positions, opacities and render orders are valid at once; the first update still raises every change. */
    m->updated = 0;
    csmUpdateModel(m);
    csmResetDrawableDynamicFlags(m);
    m->updated = 0;
    return m;
}

void csmReadCanvasInfo(const void *model, csmVector2 *size, csmVector2 *origin, float *ppu)
{
    const Model *m = model;
    *size = m->size, *origin = m->origin, *ppu = m->ppu;
}

#define GET(type, name, expr) type name(void *model) { Model *m = model; return expr; }
GET(int, csmGetParameterCount, m->np)
GET(const char **, csmGetParameterIds, (const char **)m->pid)
GET(float *, csmGetParameterValues, m->pval)
GET(const float *, csmGetParameterMinimumValues, m->pmin)
GET(const float *, csmGetParameterMaximumValues, m->pmax)
GET(const float *, csmGetParameterDefaultValues, m->pdef)
GET(int, csmGetPartCount, m->nt)
GET(const char **, csmGetPartIds, (const char **)m->tid)
GET(float *, csmGetPartOpacities, m->top)
GET(int, csmGetDrawableCount, m->nd)
GET(const unsigned char *, csmGetDrawableConstantFlags, m->cf)
GET(const unsigned char *, csmGetDrawableDynamicFlags, m->df)
GET(const int *, csmGetDrawableTextureIndices, m->dtex)
GET(const int *, csmGetDrawableDrawOrders, m->dord)
GET(const int *, csmGetRenderOrders, m->dren)
GET(const float *, csmGetDrawableOpacities, m->op)
GET(const int *, csmGetDrawableMaskCounts, m->mc)
GET(const int **, csmGetDrawableMasks, (const int **)m->msk)
GET(const int *, csmGetDrawableVertexCounts, m->vc)
GET(const csmVector2 **, csmGetDrawableVertexPositions, (const csmVector2 **)m->pos)
GET(const csmVector2 **, csmGetDrawableVertexUvs, (const csmVector2 **)m->uv)
GET(const int *, csmGetDrawableIndexCounts, m->ic)
GET(const unsigned short **, csmGetDrawableIndices, (const unsigned short **)m->idx)
GET(const csmVector4 *, csmGetDrawableMultiplyColors, m->mul)
GET(const csmVector4 *, csmGetDrawableScreenColors, m->scr)
