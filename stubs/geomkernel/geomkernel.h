/* The numbers the C# code passes to the kernel (as literals, with a comment naming them) and the stand-in reads. */
#ifndef GEOMKERNEL_H
#define GEOMKERNEL_H

/* _data type tags */
#define GK_INT 1
#define GK_DOUBLE 2
#define GK_POINTER 3
#define GK_COLOUR 4
#define GK_MATERIAL 11

/* session prim properties */
#define GK_SP_USERDATA 1
#define GK_SP_MATERIAL 2
#define GK_SP_PASSIVE 3
#define GK_SP_CLASHTOL 4
#define GK_SP_PRIM 5
#define GK_SP_CUTMATERIAL 6
#define GK_SP_EDGECOLOUR 6 /* visual properties */
#define GK_SP_EDGES 7

/* prim, material, viewport and clash properties */
#define GK_PRIM_BOUNDS 1
#define GK_MAT_COLOUR 1
#define GK_VP_VISIBLE 1
#define GK_CLASH_FIRST 1
#define GK_CLASH_SECOND 2

/* bits of LiViPerformCut */
#define GK_CUT_CLASH 1024
#define GK_CUT_PARTS 4096

/* sides of a round shape */
#define GK_SIDES 24

typedef struct { int type; int pad; union { int i; double d; void *p; } u; } Data;
typedef struct { double p[9]; } TriangleFace;

#endif
