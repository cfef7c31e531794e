/* A plain stand-in for the commercial solid modeller and renderer the engine drives (not rebuilt):
   it keeps real bookkeeping (meshes, sessions, assemblies, axes, views) and does real arithmetic
   on its input, but draws nothing and cuts no material. Solids are triangle meshes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include "geomkernel.h"

typedef unsigned int uint;

typedef struct Mat { uint kind, transp; float col[3]; } Mat;
typedef struct Prim { int n, cap, nparts; double *t; Mat *mat; } Prim;
typedef struct Prof { int n, cap, closed; double *xy; } Prof;
typedef struct Sess Sess;
typedef struct Asm { Sess *s; struct Asm *next, *parent; struct SP *first; } Asm;
typedef struct SP {
	Sess *s; struct SP *next, *anext, *split; Asm *a; Prim *prim; void *user; Mat *mat, *cutmat;
	int passive, enabled, edges, visible, tool; double tol, facet; float edge[3]; uint it[5];
	double pos[3], x[3], z[3];
} SP;
typedef struct Axis { Sess *s; struct Axis *next; Asm *a; int linear; double o[3], d[3], v; } Axis;
typedef struct Clash { SP *a, *b; struct Clash *next; } Clash;
typedef struct CList { Clash *first; } CList;
struct Sess { SP *sps; Asm *asms; Axis *axes; CList cl; };
typedef struct View { float eye[3], tgt[3], up[3]; uint persp; double fov; uint w, h; } View;
typedef struct Viewport { Sess *s; View *v; } Viewport;
typedef struct Drawable { void *wnd; Viewport *vp; uint mode; } Drawable;
typedef struct Image { uint w, h; } Image;

#define DEG (M_PI / 180.0)

/* ---- vectors and matrices (4x4, row-major, column vectors) ---- */
static double dot(const double *a, const double *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static void cross(const double *a, const double *b, double *o)
{
	double r[3] = { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
	memcpy(o, r, sizeof r);
}
static double unit(double *v)
{
	double l = sqrt(dot(v, v));
	if (l > 1e-300) { v[0] /= l; v[1] /= l; v[2] /= l; }
	return l;
}
static void perp(const double *z, double *x)
{
	double a[3] = { 1, 0, 0 };
	if (fabs(z[0]) > 0.9) { a[0] = 0; a[1] = 1; }
	cross(a, z, x); cross(z, x, x); unit(x);
}
static void ident(double *m) { memset(m, 0, 16 * sizeof(double)); m[0] = m[5] = m[10] = m[15] = 1; }
static void mul(double *o, const double *a, const double *b)
{
	double r[16];
	for (int i = 0; i < 4; i++)
		for (int j = 0; j < 4; j++)
			r[i * 4 + j] = a[i * 4] * b[j] + a[i * 4 + 1] * b[4 + j] + a[i * 4 + 2] * b[8 + j] + a[i * 4 + 3] * b[12 + j];
	memcpy(o, r, sizeof r);
}
static void xpt(const double *m, const double *in, double *out)
{
	double r[3];
	for (int i = 0; i < 3; i++) r[i] = m[i * 4] * in[0] + m[i * 4 + 1] * in[1] + m[i * 4 + 2] * in[2] + m[i * 4 + 3];
	memcpy(out, r, sizeof r);
}
static void xvec(const double *m, const double *in, double *out)
{
	double r[3];
	for (int i = 0; i < 3; i++) r[i] = m[i * 4] * in[0] + m[i * 4 + 1] * in[1] + m[i * 4 + 2] * in[2];
	memcpy(out, r, sizeof r);
}
static void rotm(double *m, const double *o, const double *dir, double deg)
{
	double d[3] = { dir[0], dir[1], dir[2] }, c = cos(deg * DEG), s = sin(deg * DEG), t = 1 - c, r[3];
	unit(d);
	ident(m);
	m[0] = t * d[0] * d[0] + c;        m[1] = t * d[0] * d[1] - s * d[2]; m[2] = t * d[0] * d[2] + s * d[1];
	m[4] = t * d[0] * d[1] + s * d[2]; m[5] = t * d[1] * d[1] + c;        m[6] = t * d[1] * d[2] - s * d[0];
	m[8] = t * d[0] * d[2] - s * d[1]; m[9] = t * d[1] * d[2] + s * d[0]; m[10] = t * d[2] * d[2] + c;
	xvec(m, o, r);
	for (int i = 0; i < 3; i++) m[i * 4 + 3] = o[i] - r[i];
}
/* inverse of a rigid transform applied to a point (w = 1) or a vector (w = 0) */
static void xinv(const double *m, const double *in, double *out, int w)
{
	double p[3], r[3];
	for (int i = 0; i < 3; i++) p[i] = in[i] - (w ? m[i * 4 + 3] : 0);
	for (int i = 0; i < 3; i++) r[i] = m[i] * p[0] + m[4 + i] * p[1] + m[8 + i] * p[2];
	memcpy(out, r, sizeof r);
}

/* ---- meshes ---- */
static Prim *pnew(void)
{
	Prim *p = calloc(1, sizeof(Prim));
	p->nparts = -1;
	return p;
}
static void pfree(Prim *p)
{
	if (p) { free(p->t); free(p); }
}
static void addtri(Prim *p, const double *a, const double *b, const double *c)
{
	if (p->n == p->cap) {
		p->cap = p->cap ? p->cap * 2 : 64;
		p->t = realloc(p->t, p->cap * 9 * sizeof(double));
	}
	double *t = p->t + 9 * p->n++;
	memcpy(t, a, 24); memcpy(t + 3, b, 24); memcpy(t + 6, c, 24);
	p->nparts = -1;
}
static void addquad(Prim *p, const double *a, const double *b, const double *c, const double *d)
{
	addtri(p, a, b, c); addtri(p, a, c, d);
}
static void pxform(Prim *p, const double *m)
{
	for (int i = 0; i < 3 * p->n; i++) xpt(m, p->t + 3 * i, p->t + 3 * i);
}
static Prim *pcopy(const Prim *s, const double *m)
{
	Prim *p = pnew();
	p->mat = s->mat; p->n = p->cap = s->n;
	p->t = malloc((s->n ? s->n : 1) * 9 * sizeof(double));
	memcpy(p->t, s->t, s->n * 9 * sizeof(double));
	if (m) pxform(p, m);
	return p;
}
static int pbox(const Prim *p, const double *m, double *b)
{
	double v[3];
	for (int i = 0; i < 3; i++) { b[i] = HUGE_VAL; b[i + 3] = -HUGE_VAL; }
	for (int i = 0; i < 3 * p->n; i++) {
		if (m) xpt(m, p->t + 3 * i, v); else memcpy(v, p->t + 3 * i, 24);
		for (int k = 0; k < 3; k++) {
			if (v[k] < b[k]) b[k] = v[k];
			if (v[k] > b[k + 3]) b[k + 3] = v[k];
		}
	}
	return p->n > 0;
}

/* connected sets of triangles sharing vertex positions; labels numbered by first triangle */
typedef struct { long long k[3]; int t; } Key;
static int keycmp(const void *a, const void *b)
{
	const Key *x = a, *y = b;
	for (int i = 0; i < 3; i++)
		if (x->k[i] != y->k[i]) return x->k[i] < y->k[i] ? -1 : 1;
	return 0;
}
static int root(int *u, int i)
{
	while (u[i] != i) i = u[i] = u[u[i]];
	return i;
}
static int parts(Prim *p, int *lab)
{
	if (!lab && p->nparts >= 0) return p->nparts;
	int n = p->n, cnt = 0;
	Key *k = malloc((3 * n + 1) * sizeof(Key));
	int *u = malloc((n + 1) * sizeof(int)), *l = malloc((n + 1) * sizeof(int));
	for (int i = 0; i < 3 * n; i++) {
		for (int j = 0; j < 3; j++) k[i].k[j] = llround(p->t[3 * i + j] * 1e6);
		k[i].t = i / 3;
	}
	qsort(k, 3 * n, sizeof(Key), keycmp);
	for (int i = 0; i < n; i++) { u[i] = i; l[i] = -1; }
	for (int i = 1; i < 3 * n; i++)
		if (!keycmp(k + i, k + i - 1)) {
			int a = root(u, k[i].t), b = root(u, k[i - 1].t);
			if (a != b) u[a < b ? b : a] = a < b ? a : b;
		}
	for (int i = 0; i < n; i++) {
		int r = root(u, i);
		if (l[r] < 0) l[r] = cnt++;
		if (lab) lab[i] = l[r];
	}
	free(k); free(u); free(l);
	p->nparts = cnt;
	return cnt;
}

/* ---- profiles and revolved / extruded shapes ---- */
static void profadd(Prof *p, double x, double y)
{
	if (p->n == p->cap) {
		p->cap = p->cap ? p->cap * 2 : 16;
		p->xy = realloc(p->xy, p->cap * 2 * sizeof(double));
	}
	p->xy[2 * p->n] = x; p->xy[2 * p->n + 1] = y; p->n++;
}
static void arcpts(Prof *p, double cx, double cy, double r, double a0, double sweep)
{
	int k = (int)ceil(fabs(sweep) / (2 * M_PI) * GK_SIDES);
	if (k < 1) k = 1;
	for (int i = 1; i <= k; i++) profadd(p, cx + r * cos(a0 + sweep * i / k), cy + r * sin(a0 + sweep * i / k));
}
/* revolve the profile (x = radius, y = height) about Z by deg degrees */
static Prim *revolve(const Prof *pr, double deg)
{
	Prim *p = pnew();
	int full = fabs(deg) >= 360 - 1e-9, k = (int)ceil(fabs(deg) / 360 * GK_SIDES), n = pr->n;
	if (k < 1) k = 1;
	double *c = malloc((k + 1) * sizeof(double)), *s = malloc((k + 1) * sizeof(double));
	for (int j = 0; j <= k; j++) {
		c[j] = cos(deg * DEG * j / k); s[j] = sin(deg * DEG * j / k);
		if (full && j == k) { c[j] = c[0]; s[j] = s[0]; }
	}
	int segs = pr->closed ? n : n - 1;
	for (int i = 0; i < segs; i++) {
		const double *a = pr->xy + 2 * i, *b = pr->xy + 2 * ((i + 1) % n);
		for (int j = 0; j < k; j++) {
			double v1[3] = { a[0] * c[j], a[0] * s[j], a[1] }, v2[3] = { b[0] * c[j], b[0] * s[j], b[1] };
			double v3[3] = { b[0] * c[j + 1], b[0] * s[j + 1], b[1] }, v4[3] = { a[0] * c[j + 1], a[0] * s[j + 1], a[1] };
			if (a[0] == 0 && b[0] == 0) continue;
			if (a[0] == 0) addtri(p, v1, v2, v3);
			else if (b[0] == 0) addtri(p, v1, v2, v4);
			else addquad(p, v1, v2, v3, v4);
		}
	}
	if (!full && n >= 3)
		for (int e = 0; e <= k; e += k)
			for (int i = 1; i + 1 < n; i++) {
				double v[3][3];
				int id[3] = { 0, i, i + 1 };
				for (int q = 0; q < 3; q++) {
					const double *a = pr->xy + 2 * id[q];
					v[q][0] = a[0] * c[e]; v[q][1] = a[0] * s[e]; v[q][2] = a[1];
				}
				if (e) addtri(p, v[0], v[1], v[2]); else addtri(p, v[0], v[2], v[1]);
			}
	free(c); free(s);
	return p;
}
static Prim *toolshape(double len, double r, double cr)
{
	Prof pr = { 0 };
	if (cr > r) cr = r;
	profadd(&pr, 0, 0);
	if (cr > 0) {
		if (r - cr > 0) profadd(&pr, r - cr, 0);
		arcpts(&pr, r - cr, cr, cr, -M_PI / 2, M_PI / 2);
	} else
		profadd(&pr, r, 0);
	if (len > pr.xy[2 * pr.n - 1]) profadd(&pr, r, len);
	profadd(&pr, 0, pr.xy[2 * pr.n - 1]);
	Prim *p = revolve(&pr, 360);
	free(pr.xy);
	return p;
}

/* ---- sessions, session prims, assemblies, axes ---- */
static void axismat(const Axis *x, double *m)
{
	if (x->linear) {
		ident(m);
		for (int i = 0; i < 3; i++) m[i * 4 + 3] = x->d[i] * x->v;
	} else
		rotm(m, x->o, x->d, x->v);
}
static void asmworld(Asm *a, double *m)
{
	double l[16];
	ident(m);
	if (!a) return;
	asmworld(a->parent, m);
	for (Axis *x = a->s->axes; x; x = x->next)
		if (x->a == a) { axismat(x, l); mul(m, m, l); }
}
static void frame(const SP *p, double *m)
{
	double y[3];
	cross(p->z, p->x, y);
	ident(m);
	for (int i = 0; i < 3; i++) {
		m[i * 4] = p->x[i]; m[i * 4 + 1] = y[i]; m[i * 4 + 2] = p->z[i]; m[i * 4 + 3] = p->pos[i];
	}
}
static void spworld(const SP *p, double *m)
{
	double a[16], f[16];
	asmworld(p->a, a); frame(p, f); mul(m, a, f);
}
static int spbox(const SP *p, double *b)
{
	double m[16];
	spworld(p, m);
	return pbox(p->prim, m, b);
}
static void setaxes(SP *p, const double *x, const double *z)
{
	double nz[3] = { z[0], z[1], z[2] }, nx[3] = { x[0], x[1], x[2] }, d;
	if (unit(nz) < 1e-12) return;
	d = dot(nx, nz);
	for (int i = 0; i < 3; i++) nx[i] -= d * nz[i];
	if (unit(nx) < 1e-9) perp(nz, nx);
	memcpy(p->z, nz, 24); memcpy(p->x, nx, 24);
}
static SP *spnew(Sess *s, Prim *prim)
{
	SP *p = calloc(1, sizeof(SP)), **q = &s->sps;
	p->s = s; p->prim = prim; p->mat = prim->mat; p->enabled = p->visible = 1;
	p->x[0] = p->z[2] = 1; p->edge[0] = p->edge[1] = p->edge[2] = 0;
	while (*q) q = &(*q)->next;
	*q = p;
	return p;
}
static void asmremove(SP *p)
{
	if (!p->a) return;
	for (SP **q = &p->a->first; *q; q = &(*q)->anext)
		if (*q == p) { *q = p->anext; break; }
	p->a = NULL; p->anext = NULL;
}
static void asmappend(Asm *a, SP *p)
{
	SP **q = &a->first;
	asmremove(p);
	while (*q) q = &(*q)->anext;
	*q = p; p->a = a; p->anext = NULL;
}
static void clashclear(Sess *s, SP *only)
{
	Clash **q = &s->cl.first;
	while (*q) {
		Clash *c = *q;
		if (!only || c->a == only || c->b == only) { *q = c->next; free(c); }
		else q = &c->next;
	}
}
static void spremove(SP *p)
{
	Sess *s = p->s;
	asmremove(p);
	for (SP **q = &s->sps; *q; q = &(*q)->next)
		if (*q == p) { *q = p->next; break; }
	for (SP *q = s->sps; q; q = q->next)
		if (q->split == p) q->split = NULL;
	clashclear(s, p);
	pfree(p->prim);
	free(p);
}

/* ---- system, memory, files ---- */
uint MwSystemInitialise(void) { return 0; }
uint MwSystemStart(void) { return 0; }
uint MwSystemTerminate(void) { return 0; }
uint MwThreadRegister(void) { return 0; }
uint MwThreadUnregister(void) { return 0; }
void *MwAllocate(uint n) { return calloc(1, n ? n : 1); }
void MwDeallocate(void *p) { free(p); }
FILE *MwFileOpen(const char *name, uint mode)
{
	if (!name || (mode != 1 && mode != 2)) return NULL;
	return fopen(name, mode == 1 ? "rb" : "wb");
}
uint MwFileClose(FILE *f) { return f ? (uint)(fclose(f) != 0) : 1; }

/* ---- materials ---- */
Mat *MwMaterialCreate(uint kind, uint transp)
{
	Mat *m = calloc(1, sizeof(Mat));
	m->kind = kind; m->transp = transp > 100 ? 100 : transp;
	m->col[0] = m->col[1] = m->col[2] = 1;
	return m;
}
uint MwMaterialSetColour(Mat *m, const float *c)
{
	if (!m || !c) return 1;
	memcpy(m->col, c, sizeof m->col);
	return 0;
}
uint MwMaterialGetProperty(Mat *m, uint id, Data *d)
{
	if (!m || !d || id != GK_MAT_COLOUR || !d->u.p) return 1;
	memcpy(d->u.p, m->col, sizeof m->col);
	d->type = GK_COLOUR;
	return 0;
}
uint MwMaterialDestroy(Mat *m) { free(m); return 0; }

/* ---- transforms ---- */
double *MwTransformCreate(void)
{
	double *m = malloc(16 * sizeof(double));
	ident(m);
	return m;
}
uint MwTransformDestroy(double *m) { free(m); return 0; }
uint MwTransformTranslate(double *m, const double *v)
{
	double t[16];
	if (!m || !v) return 1;
	ident(t);
	t[3] = v[0]; t[7] = v[1]; t[11] = v[2];
	mul(m, t, m);
	return 0;
}
uint MwTransformRotateAxisByDegrees(double *m, const double *o, const double *d, double deg)
{
	double r[16];
	if (!m || !o || !d) return 1;
	rotm(r, o, d, deg);
	mul(m, r, m);
	return 0;
}

/* ---- primitives ---- */
Prim *LiPrimitiveCreateTriangleSolid(uint kind) { (void)kind; return pnew(); }
uint LiTriangleSolidAddFace(Prim *p, const TriangleFace *f)
{
	if (!p || !f) return 1;
	addtri(p, f->p, f->p + 3, f->p + 6);
	return 0;
}
uint LiTriangleSolidEnd(Prim *p, double tol, int flag)
{
	(void)tol; (void)flag;
	return !p || p->n == 0;
}
Prim *LiPrimitiveCreateBoxSolid(const double *b, uint kind)
{
	double v[8][3];
	static const int f[6][4] = { { 0, 2, 3, 1 }, { 4, 5, 7, 6 }, { 0, 1, 5, 4 }, { 2, 6, 7, 3 }, { 0, 4, 6, 2 }, { 1, 3, 7, 5 } };
	(void)kind;
	if (!b) return NULL;
	for (int i = 0; i < 8; i++)
		for (int k = 0; k < 3; k++) v[i][k] = b[k] + ((i >> k) & 1) * b[3 + k];
	Prim *p = pnew();
	for (int i = 0; i < 6; i++) addquad(p, v[f[i][0]], v[f[i][1]], v[f[i][2]], v[f[i][3]]);
	return p;
}
/* tools as the engine calls them: (length, radius[, corner radius]), tip at the origin, along +Z */
Prim *LiPrimitiveCreateFlatEndTool(double len, double r) { return toolshape(len, r, 0); }
Prim *LiPrimitiveCreateBallEndTool(double len, double r) { return toolshape(len, r, r); }
Prim *LiPrimitiveCreateBullNoseTool(double len, double r, double cr) { return toolshape(len, r, cr); }
Prim *LiPrimitiveCreateTool(Prof *pr, uint u, double a, double b)
{
	(void)u; (void)a; (void)b;
	return pr && pr->n >= 2 ? revolve(pr, 360) : NULL;
}
Prof *LiProfileCreate(const double *xy)
{
	Prof *p = calloc(1, sizeof(Prof));
	profadd(p, xy ? xy[0] : 0, xy ? xy[1] : 0);
	return p;
}
uint LiProfileAddLine(Prof *p, const double *xy, int flag)
{
	(void)flag;
	if (!p || !xy) return 1;
	profadd(p, xy[0], xy[1]);
	return 0;
}
uint LiProfileClose(Prof *p, uint flag)
{
	(void)flag;
	if (!p) return 1;
	if (p->n > 1 && fabs(p->xy[0] - p->xy[2 * p->n - 2]) < 1e-12 && fabs(p->xy[1] - p->xy[2 * p->n - 1]) < 1e-12) p->n--;
	p->closed = 1;
	return 0;
}
uint LiProfileDestroy(Prof *p)
{
	if (p) { free(p->xy); free(p); }
	return 0;
}
static void basis(const double *zd, const double *xd, double *x, double *y, double *z)
{
	double d;
	memcpy(z, zd, 24);
	if (unit(z) < 1e-12) { z[0] = z[1] = 0; z[2] = 1; }
	if (xd) {
		memcpy(x, xd, 24);
		d = dot(x, z);
		for (int i = 0; i < 3; i++) x[i] -= d * z[i];
	}
	if (!xd || unit(x) < 1e-9) perp(z, x);
	cross(z, x, y);
}
Prim *LiPrimitiveCreateRotatedSolid(Prof *pr, const double *o, const double *ax, double deg, uint u)
{
	double x[3], y[3], z[3], m[16];
	(void)u;
	if (!pr || pr->n < 2 || !o || !ax) return NULL;
	Prim *p = revolve(pr, deg);
	basis(ax, NULL, x, y, z);
	ident(m);
	for (int i = 0; i < 3; i++) { m[i * 4] = x[i]; m[i * 4 + 1] = y[i]; m[i * 4 + 2] = z[i]; m[i * 4 + 3] = o[i]; }
	pxform(p, m);
	return p;
}
Prim *LiPrimitiveCreateExtrudedSolid(Prof *pr, const double *o, const double *xd, const double *zd, const double *unused, double h, uint u)
{
	double x[3], y[3], z[3];
	(void)unused; (void)u;
	if (!pr || pr->n < 2 || !o || !zd) return NULL;
	basis(zd, xd, x, y, z);
	int n = pr->n, segs = pr->closed ? n : n - 1;
	double *b = malloc(n * 3 * sizeof(double)), *t = malloc(n * 3 * sizeof(double));
	for (int i = 0; i < n; i++)
		for (int k = 0; k < 3; k++) {
			b[3 * i + k] = o[k] + pr->xy[2 * i] * x[k] + pr->xy[2 * i + 1] * y[k];
			t[3 * i + k] = b[3 * i + k] + h * z[k];
		}
	Prim *p = pnew();
	for (int i = 0; i < segs; i++) {
		int j = (i + 1) % n;
		addquad(p, b + 3 * i, b + 3 * j, t + 3 * j, t + 3 * i);
	}
	if (pr->closed)
		for (int i = 1; i + 1 < n; i++) {
			addtri(p, b, b + 3 * (i + 1), b + 3 * i);
			addtri(p, t, t + 3 * i, t + 3 * (i + 1));
		}
	free(b); free(t);
	return p;
}
Prim *MwPrimitiveCopy(Prim *p, void *contents)
{
	(void)contents;
	return p ? pcopy(p, NULL) : NULL;
}
uint MwPrimitiveDestroy(Prim *p) { pfree(p); return 0; }
uint MwPrimitiveSetMaterial(Prim *p, Mat *m)
{
	if (!p) return 1;
	p->mat = m;
	return 0;
}
uint LiPrimitiveSetSolidTransform(Prim *p, const double *m)
{
	if (!p || !m) return 1;
	pxform(p, m);
	return 0;
}
uint LiPrimitiveGetSolidProperty(Prim *p, uint id, Data *d)
{
	if (!p || !d || id != GK_PRIM_BOUNDS || !d->u.p) return 1;
	return !pbox(p, NULL, d->u.p);
}

/* ---- STL and the stand-in's own solid format ---- */
Prim *LiMWUSolidCreateFromSTLFile(FILE *f, int binary, uint u, int flag, double tol, double scale)
{
	(void)u; (void)flag; (void)tol;
	if (!f) return NULL;
	if (scale <= 0) scale = 1;
	Prim *p = pnew();
	double v[9];
	if (binary) {
		unsigned char h[84], r[50];
		if (fread(h, 1, 84, f) != 84) { pfree(p); return NULL; }
		unsigned long n = h[80] | h[81] << 8 | h[82] << 16 | (unsigned long)h[83] << 24;
		for (unsigned long i = 0; i < n && fread(r, 1, 50, f) == 50; i++) {
			for (int k = 0; k < 9; k++) {
				float x;
				memcpy(&x, r + 12 + 4 * k, 4);
				v[k] = x * scale;
			}
			addtri(p, v, v + 3, v + 6);
		}
	} else {
		char w[64];
		int k = 0;
		while (fscanf(f, "%63s", w) == 1)
			if (!strcmp(w, "vertex")) {
				if (fscanf(f, "%lf %lf %lf", v + 3 * k, v + 3 * k + 1, v + 3 * k + 2) != 3) break;
				for (int j = 0; j < 3; j++) v[3 * k + j] *= scale;
				if (++k == 3) { addtri(p, v, v + 3, v + 6); k = 0; }
			}
	}
	if (!p->n) { pfree(p); return NULL; }
	return p;
}
uint LiSessionPrimSave(SP *sp, FILE *f)
{
	if (!sp || !f) return 1;
	fprintf(f, "GKSOLID %d\n", sp->prim->n);
	for (int i = 0; i < sp->prim->n; i++) {
		for (int j = 0; j < 3; j++) {
			const double *v = sp->prim->t + 9 * i + 3 * j;
			fprintf(f, "%.17g %.17g %.17g%c", v[0], v[1], v[2], j == 2 ? '\n' : ' ');
		}
	}
	return ferror(f) != 0;
}
Prim *LiPrimitiveSolidRestore(FILE *f)
{
	int n;
	double v[9];
	if (!f || fscanf(f, " GKSOLID %d", &n) != 1 || n < 0) return NULL;
	Prim *p = pnew();
	for (int i = 0; i < n; i++) {
		for (int k = 0; k < 9; k++)
			if (fscanf(f, "%lf", v + k) != 1) { pfree(p); return NULL; }
		addtri(p, v, v + 3, v + 6);
	}
	return p;
}

/* ---- sessions and session prims ---- */
Sess *LiSessionCreate(uint u) { (void)u; return calloc(1, sizeof(Sess)); }
uint LiSessionDestroy(Sess *s)
{
	if (!s) return 1;
	clashclear(s, NULL);
	while (s->sps) spremove(s->sps);
	while (s->asms) { Asm *a = s->asms; s->asms = a->next; free(a); }
	while (s->axes) { Axis *x = s->axes; s->axes = x->next; free(x); }
	free(s);
	return 0;
}
SP *LiSessionAddPrim(Sess *s, Prim *p) { return s && p ? spnew(s, p) : NULL; }
uint LiSessionRemovePrim(SP *p)
{
	if (!p) return 1;
	spremove(p);
	return 0;
}
uint LiSessionPrimSetProperty(SP *p, uint id, const Data *d)
{
	if (!p || !d) return 1;
	switch (id) {
	case GK_SP_USERDATA: p->user = d->u.p; return 0;
	case GK_SP_MATERIAL: p->mat = d->u.p; return 0;
	case GK_SP_CUTMATERIAL: p->cutmat = d->u.p; return 0;
	case GK_SP_PASSIVE: p->passive = d->type == GK_DOUBLE ? d->u.d != 0 : d->u.i != 0; return 0;
	case GK_SP_CLASHTOL: p->tol = d->type == GK_INT ? d->u.i : d->u.d; return 0;
	}
	return 1;
}
uint LiSessionPrimGetProperty(SP *p, uint id, Data *d)
{
	if (!p || !d) return 1;
	switch (id) {
	case GK_SP_USERDATA: d->type = GK_POINTER; d->u.p = p->user; return 0;
	case GK_SP_MATERIAL: d->type = GK_MATERIAL; d->u.p = p->mat; return 0;
	case GK_SP_CUTMATERIAL: d->type = GK_MATERIAL; d->u.p = p->cutmat; return 0;
	case GK_SP_PASSIVE: d->type = GK_INT; d->u.i = p->passive; return 0;
	case GK_SP_CLASHTOL: d->type = GK_DOUBLE; d->u.d = p->tol; return 0;
	case GK_SP_PRIM: d->type = GK_POINTER; d->u.p = p->prim; return 0;
	}
	return 1;
}
uint LiSessionPrimSetVisualProperty(SP *p, uint id, const Data *d)
{
	if (!p || !d) return 1;
	if (id == GK_SP_EDGECOLOUR && d->u.p) { memcpy(p->edge, d->u.p, sizeof p->edge); return 0; }
	if (id == GK_SP_EDGES) { p->edges = d->u.i != 0; return 0; }
	return 1;
}
uint LiSessionPrimSetInteractType(SP *p, uint kind, uint type)
{
	if (!p || kind < 1 || kind > 4) return 1;
	p->it[kind] = type;
	return 0;
}
uint LiViSolidSetEnabled(SP *p, int on)
{
	if (!p) return 1;
	p->enabled = on != 0;
	return 0;
}
uint LiViSolidSetFacetTolerance(SP *p, double t)
{
	if (!p || t < 0) return 1;
	p->facet = t;
	return 0;
}
uint LiViToolSelect(SP *p, int on)
{
	if (!p) return 1;
	p->tool = on != 0;
	return 0;
}
uint LiViSolidSetPosition(SP *p, const double *v)
{
	if (!p || !v) return 1;
	memcpy(p->pos, v, 24);
	return 0;
}
uint LiViSolidGetPosition(SP *p, double *v)
{
	double a[16];
	if (!p || !v) return 1;
	asmworld(p->a, a);
	xpt(a, p->pos, v);
	return 0;
}
uint LiViSolidSetAxes(SP *p, const double *x, const double *z)
{
	if (!p || !x || !z) return 1;
	setaxes(p, x, z);
	return 0;
}
uint LiViSolidGetAxes(SP *p, double *x, double *z)
{
	double a[16];
	if (!p) return 1;
	asmworld(p->a, a);
	if (x) xvec(a, p->x, x);
	if (z) xvec(a, p->z, z);
	return 0;
}
uint LiMWViewportSetSessPrimProperty(Viewport *vp, SP *p, uint id, const Data *d)
{
	if (!vp || !p || !d || id != GK_VP_VISIBLE) return 1;
	p->visible = d->u.i != 0;
	return 0;
}
uint LiMWViewportGetSessPrimProperty(Viewport *vp, SP *p, uint id, Data *d)
{
	if (!vp || !p || !d || id != GK_VP_VISIBLE) return 1;
	d->type = GK_INT; d->u.i = p->visible;
	return 0;
}

/* ---- assemblies ---- */
Asm *LiViAssemblyCreate(Sess *s)
{
	if (!s) return NULL;
	Asm *a = calloc(1, sizeof(Asm)), **q = &s->asms;
	a->s = s;
	while (*q) q = &(*q)->next;
	*q = a;
	return a;
}
uint LiViAssemblyDestroy(Asm *a)
{
	if (!a) return 1;
	Sess *s = a->s;
	while (a->first) asmremove(a->first);
	for (Asm **q = &s->asms; *q; q = &(*q)->next)
		if (*q == a) { *q = a->next; break; }
	for (Asm *c = s->asms; c; c = c->next)
		if (c->parent == a) c->parent = NULL;
	for (Axis *x = s->axes; x; x = x->next)
		if (x->a == a) x->a = NULL;
	free(a);
	return 0;
}
uint LiViAssemblySetParent(Asm *a, Asm *parent)
{
	if (!a) return 1;
	for (Asm *p = parent; p; p = p->parent)
		if (p == a) return 1;
	a->parent = parent;
	return 0;
}
Asm *LiViAssemblyGetParent(Asm *a) { return a ? a->parent : NULL; }
static Asm *childfrom(Asm *c, Asm *parent)
{
	for (; c; c = c->next)
		if (c->parent == parent) return c;
	return NULL;
}
Asm *LiViAssemblyGetFirstChild(Asm *a) { return a ? childfrom(a->s->asms, a) : NULL; }
Asm *LiViAssemblyGetNextChild(Asm *c) { return c && c->parent ? childfrom(c->next, c->parent) : NULL; }
uint LiViAssemblyAddSolid(Asm *a, SP *p)
{
	if (!a || !p) return 1;
	asmappend(a, p);
	return 0;
}
uint LiViAssemblyRemoveSolid(SP *p)
{
	if (!p) return 1;
	asmremove(p);
	return 0;
}
SP *LiViAssemblyGetFirstSolid(Asm *a) { return a ? a->first : NULL; }
SP *LiViSolidGetNextInAssembly(SP *p) { return p ? p->anext : NULL; }
Asm *LiViSolidGetAssembly(SP *p) { return p ? p->a : NULL; }
static void merge(double *b, const double *c, int *any)
{
	for (int i = 0; i < 3; i++) {
		if (!*any || c[i] < b[i]) b[i] = c[i];
		if (!*any || c[i + 3] > b[i + 3]) b[i + 3] = c[i + 3];
	}
	*any = 1;
}
static int asmbounds(Asm *a, double *b)
{
	double c[6];
	int any = 0;
	for (SP *p = a->first; p; p = p->anext)
		if (spbox(p, c)) merge(b, c, &any);
	for (Asm *k = childfrom(a->s->asms, a); k; k = childfrom(k->next, a))
		if (asmbounds(k, c)) merge(b, c, &any);
	return any;
}
uint LiViAssemblyGetBounds(Asm *a, double *b, int flag)
{
	(void)flag;
	if (!a || !b) return 1;
	if (asmbounds(a, b)) return 0;
	memset(b, 0, 6 * sizeof(double));
	return 1;
}

/* ---- machine axes ---- */
static Axis *axisnew(Sess *s, SP *p, const double *o, const double *d, int linear, double v)
{
	double w[16], dd[3] = { d[0], d[1], d[2] };
	if (!s || !p || !p->a || unit(dd) < 1e-12) return NULL;
	Axis *x = calloc(1, sizeof(Axis)), **q = &s->axes;
	asmworld(p->a, w);
	x->s = s; x->a = p->a; x->linear = linear; x->v = v;
	xinv(w, dd, x->d, 0);
	if (o) xinv(w, o, x->o, 1);
	while (*q) q = &(*q)->next;
	*q = x;
	return x;
}
Axis *LiViLinearAxisCreate(Sess *s, SP *p, const double *d, double min, double max, double start)
{
	(void)min; (void)max;
	return d ? axisnew(s, p, NULL, d, 1, start) : NULL;
}
Axis *LiViRotaryAxisCreate(Sess *s, SP *p, const double *o, const double *d, int flag, double min, double max, double start)
{
	(void)flag; (void)min; (void)max;
	return o && d ? axisnew(s, p, o, d, 0, start) : NULL;
}
uint LiViMachineAxisMove(Axis *x, double v, int flag)
{
	(void)flag;
	if (!x) return 1;
	x->v = v;
	return 0;
}
uint LiViMachineAxisDestroy(Axis *x)
{
	if (!x) return 1;
	for (Axis **q = &x->s->axes; *q; q = &(*q)->next)
		if (*q == x) { *q = x->next; break; }
	free(x);
	return 0;
}

/* ---- clashes, cut and parts ---- */
static int boxhit(const double *a, const double *b, double w)
{
	for (int i = 0; i < 3; i++)
		if (a[i] - w > b[i + 3] || b[i] - w > a[i + 3]) return 0;
	return 1;
}
uint LiViSolidPairClash(SP *a, SP *b)
{
	double ba[6], bb[6];
	if (!a || !b || !a->enabled || !b->enabled || !spbox(a, ba) || !spbox(b, bb)) return 0;
	return boxhit(ba, bb, a->tol > b->tol ? a->tol : b->tol);
}
uint LiViPerformCut(Sess *s)
{
	uint res = 0;
	int n = 0, i = 0;
	if (!s) return 0;
	clashclear(s, NULL);
	for (SP *p = s->sps; p; p = p->next) n++;
	SP **v = malloc((n + 1) * sizeof(SP *));
	double *b = malloc((n + 1) * 6 * sizeof(double));
	for (SP *p = s->sps; p; p = p->next)
		if (p->enabled && !p->passive && spbox(p, b + 6 * i)) v[i++] = p;
	Clash **tail = &s->cl.first;
	for (int j = 0; j < i; j++)
		for (int k = j + 1; k < i; k++)
			if ((v[j]->a != v[k]->a || !v[j]->a) && boxhit(b + 6 * j, b + 6 * k, v[j]->tol > v[k]->tol ? v[j]->tol : v[k]->tol)) {
				Clash *c = calloc(1, sizeof(Clash));
				c->a = v[j]; c->b = v[k];
				*tail = c; tail = &c->next;
			}
	free(v); free(b);
	if (s->cl.first) res |= GK_CUT_CLASH;
	for (SP *p = s->sps; p; p = p->next)
		if (p->enabled && parts(p->prim, NULL) > 1) { res |= GK_CUT_PARTS; break; }
	return res;
}
CList *LiClashListGet(Sess *s) { return s && s->cl.first ? &s->cl : NULL; }
Clash *LiClashListGetFirstClash(CList *l) { return l ? l->first : NULL; }
Clash *LiClashGetNextClash(Clash *c) { return c ? c->next : NULL; }
uint LiClashGetProperty(Clash *c, uint id, Data *d)
{
	if (!c || !d || (id != GK_CLASH_FIRST && id != GK_CLASH_SECOND)) return 1;
	d->type = GK_POINTER; d->u.p = id == GK_CLASH_FIRST ? c->a : c->b;
	return 0;
}
uint LiViSolidGetNumParts(SP *p) { return p ? (uint)parts(p->prim, NULL) : 0; }
/* out[0] = p keeping the largest part (by box volume), out[1..] new session prims with the others */
uint LiViSolidSplit(SP *p, SP **out)
{
	if (!p || !out) return 1;
	Prim *src = p->prim;
	int *lab = malloc((src->n + 1) * sizeof(int)), n = parts(src, lab);
	if (n <= 1) { out[0] = p; free(lab); return 0; }
	Prim **pp = malloc(n * sizeof(Prim *));
	double *vol = malloc(n * sizeof(double)), b[6];
	int *ord = malloc(n * sizeof(int));
	for (int k = 0; k < n; k++) { pp[k] = pnew(); pp[k]->mat = src->mat; }
	for (int i = 0; i < src->n; i++) addtri(pp[lab[i]], src->t + 9 * i, src->t + 9 * i + 3, src->t + 9 * i + 6);
	for (int k = 0; k < n; k++) {
		pbox(pp[k], NULL, b);
		vol[k] = (b[3] - b[0]) * (b[4] - b[1]) * (b[5] - b[2]);
		int j = k;
		for (; j > 0 && vol[ord[j - 1]] < vol[k]; j--) ord[j] = ord[j - 1];
		ord[j] = k;
	}
	p->prim = pp[ord[0]];
	pfree(src);
	out[0] = p;
	for (int k = 1; k < n; k++) {
		SP *q = spnew(p->s, pp[ord[k]]), *next = q->next;
		*q = *p;
		q->next = next; q->anext = NULL; q->a = NULL; q->user = NULL; q->split = p; q->prim = pp[ord[k]];
		if (p->a) asmappend(p->a, q);
		out[k] = q;
	}
	free(lab); free(pp); free(vol); free(ord);
	return 0;
}
uint LiViSolidUnsplit(SP *p)
{
	if (!p) return 1;
	for (SP *q = p->s->sps, *next; q; q = next) {
		next = q->next;
		if (q->split == p) {
			for (int i = 0; i < q->prim->n; i++) addtri(p->prim, q->prim->t + 9 * i, q->prim->t + 9 * i + 3, q->prim->t + 9 * i + 6);
			spremove(q);
		}
	}
	return 0;
}
Prim *LiPrimitiveSolidExtract(SP *p)
{
	double m[16];
	if (!p) return NULL;
	spworld(p, m);
	return pcopy(p->prim, m);
}

/* ---- views, viewports, drawables, images, picking ---- */
static void vget(const View *v, double *e, double *t, double *u)
{
	for (int i = 0; i < 3; i++) { e[i] = v->eye[i]; t[i] = v->tgt[i]; u[i] = v->up[i]; }
}
static void vset(View *v, const double *e, const double *t, const double *u)
{
	for (int i = 0; i < 3; i++) { v->eye[i] = (float)e[i]; v->tgt[i] = (float)t[i]; v->up[i] = (float)u[i]; }
}
/* forward, right and up unit vectors of the view; returns the eye-target distance */
static double vbasis(const View *v, double *f, double *r, double *u)
{
	double e[3], t[3];
	vget(v, e, t, u);
	for (int i = 0; i < 3; i++) f[i] = t[i] - e[i];
	double d = unit(f);
	if (d < 1e-12) { f[0] = f[1] = 0; f[2] = -1; }
	cross(f, u, r);
	if (unit(r) < 1e-12) perp(f, r);
	cross(r, f, u);
	return d;
}
View *MwViewCreate(void)
{
	View *v = calloc(1, sizeof(View));
	v->eye[2] = 1000; v->up[1] = 1; v->persp = 1; v->fov = 45; v->w = 640; v->h = 480;
	return v;
}
uint MwViewDestroy(View *v) { free(v); return 0; }
static uint vdist(View *v, double k)
{
	double e[3], t[3], u[3];
	if (!v || !(k > 0)) return 1;
	vget(v, e, t, u);
	for (int i = 0; i < 3; i++) e[i] = t[i] + (e[i] - t[i]) * k;
	vset(v, e, t, u);
	return 0;
}
uint MwViewZoom(View *v, double f) { return vdist(v, f); }
uint MwViewMove(View *v, double f) { return f > 0 ? vdist(v, 1 / f) : 1; }
uint MwViewOrbit(View *v, double dx, double dy)
{
	double e[3], t[3], up[3], f[3], r[3], u[3], m[16], n[16];
	if (!v) return 1;
	vbasis(v, f, r, u);
	vget(v, e, t, up);
	rotm(m, t, u, -dx);
	rotm(n, t, r, -dy);
	mul(m, n, m);
	xpt(m, e, e); xvec(m, u, u);
	vset(v, e, t, u);
	return 0;
}
uint MwViewTrack(View *v, double dx, double dy, double dz)
{
	double e[3], t[3], up[3], f[3], r[3], u[3];
	if (!v) return 1;
	vbasis(v, f, r, u);
	vget(v, e, t, up);
	for (int i = 0; i < 3; i++) {
		double s = dx * r[i] + dy * u[i] + dz * f[i];
		e[i] += s; t[i] += s;
	}
	vset(v, e, t, up);
	return 0;
}
uint MwViewFit(View *v, const float *b)
{
	double e[3], t[3], u[3], c[3], dir[3], rad = 0;
	if (!v || !b) return 1;
	vget(v, e, t, u);
	for (int i = 0; i < 3; i++) {
		c[i] = (b[i] + b[i + 3]) / 2.0;
		rad += (b[i + 3] - b[i]) * (b[i + 3] - b[i]) / 4.0;
		dir[i] = e[i] - t[i];
	}
	rad = sqrt(rad);
	if (rad < 1e-9) rad = 1;
	if (unit(dir) < 1e-12) { dir[0] = dir[1] = 0; dir[2] = 1; }
	double d = rad / sin(v->fov * DEG / 2);
	for (int i = 0; i < 3; i++) { t[i] = c[i]; e[i] = c[i] + dir[i] * d; }
	vset(v, e, t, u);
	return 0;
}
uint MwViewSetPinhole(View *v, const float *eye, const float *tgt, const float *up, uint persp, double fov)
{
	if (!v || !eye || !tgt || !up) return 1;
	memcpy(v->eye, eye, 12); memcpy(v->tgt, tgt, 12); memcpy(v->up, up, 12);
	v->persp = persp;
	if (fov > 0 && fov < 180) v->fov = fov;
	return 0;
}
uint MwViewGetPinhole(View *v, float *eye, float *tgt, float *up, uint *persp, double *fov)
{
	if (!v) return 1;
	if (eye) memcpy(eye, v->eye, 12);
	if (tgt) memcpy(tgt, v->tgt, 12);
	if (up) memcpy(up, v->up, 12);
	if (persp) *persp = v->persp;
	if (fov) *fov = v->fov;
	return 0;
}
Viewport *LiMWViewportCreate(Sess *s, View *v)
{
	Viewport *p = calloc(1, sizeof(Viewport));
	p->s = s; p->v = v;
	return p;
}
uint LiMWViewportDestroy(Viewport *p) { free(p); return 0; }
Drawable *LiDrawableCreate(void *wnd, Viewport *vp, uint mode)
{
	Drawable *d = calloc(1, sizeof(Drawable));
	d->wnd = wnd; d->vp = vp; d->mode = mode;
	return d;
}
uint LiDrawableDestroy(Drawable *d) { free(d); return 0; }
uint LiDrawableRender(Drawable *d, Viewport *vp, uint mode)
{
	(void)vp; (void)mode;
	return d ? 0 : 1;
}
Image *LiImageCreateFromDrawable(Drawable *d)
{
	if (!d) return NULL;
	Image *im = calloc(1, sizeof(Image));
	im->w = d->vp && d->vp->v ? d->vp->v->w : 640;
	im->h = d->vp && d->vp->v ? d->vp->v->h : 480;
	return im;
}
uint MwImageDestroy(Image *im) { free(im); return 0; }
static void le(unsigned char *b, unsigned long v, int n)
{
	for (int i = 0; i < n; i++) b[i] = (unsigned char)(v >> (8 * i));
}
/* a blank (white) 24-bit BMP of the image's size, whatever format is asked */
uint MwImageWriteToFile(Image *im, FILE *f, const char *format)
{
	(void)format;
	if (!im || !f) return 1;
	unsigned long row = (im->w * 3 + 3) & ~3UL, size = row * im->h;
	unsigned char h[54] = { 'B', 'M' };
	le(h + 2, 54 + size, 4); le(h + 10, 54, 4); le(h + 14, 40, 4); le(h + 18, im->w, 4); le(h + 22, im->h, 4);
	le(h + 26, 1, 2); le(h + 28, 24, 2); le(h + 34, size, 4); le(h + 38, 2835, 4); le(h + 42, 2835, 4);
	unsigned char *r = malloc(row ? row : 1);
	memset(r, 255, row);
	fwrite(h, 1, 54, f);
	for (uint y = 0; y < im->h; y++) fwrite(r, 1, row, f);
	free(r);
	return ferror(f) != 0;
}
/* the ray through a pixel of the view hits world boxes; the nearest enabled visible solid wins */
SP *LiViSolidPick(Viewport *vp, const double *pt, double *hit, uint a, uint b, double c, uint d)
{
	double f[3], r[3], u[3], e[3], t[3], up[3], o[3], dir[3], bx[6], best = HUGE_VAL;
	SP *res = NULL;
	(void)a; (void)b; (void)c; (void)d;
	if (!vp || !vp->s || !vp->v || !pt) return NULL;
	View *v = vp->v;
	double dist = vbasis(v, f, r, u), th = tan(v->fov * DEG / 2), asp = (double)v->w / v->h;
	double nx = (2 * (pt[0] + 0.5) / v->w - 1) * asp * th, ny = (1 - 2 * (pt[1] + 0.5) / v->h) * th;
	vget(v, e, t, up);
	for (int i = 0; i < 3; i++) {
		if (v->persp) { o[i] = e[i]; dir[i] = f[i] + nx * r[i] + ny * u[i]; }
		else { o[i] = e[i] + dist * (nx * r[i] + ny * u[i]); dir[i] = f[i]; }
	}
	for (SP *p = vp->s->sps; p; p = p->next) {
		if (!p->enabled || !p->visible || !spbox(p, bx)) continue;
		double t0 = 0, t1 = HUGE_VAL;
		for (int i = 0; i < 3 && t0 <= t1; i++) {
			if (fabs(dir[i]) < 1e-15) {
				if (o[i] < bx[i] || o[i] > bx[i + 3]) t0 = HUGE_VAL;
				continue;
			}
			double ta = (bx[i] - o[i]) / dir[i], tb = (bx[i + 3] - o[i]) / dir[i];
			if (ta > tb) { double s = ta; ta = tb; tb = s; }
			if (ta > t0) t0 = ta;
			if (tb < t1) t1 = tb;
		}
		if (t0 <= t1 && t0 < best) { best = t0; res = p; }
	}
	if (res && hit)
		for (int i = 0; i < 3; i++) hit[i] = o[i] + best * dir[i];
	return res;
}
