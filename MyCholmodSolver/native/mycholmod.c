/* Native half of MyCholmodSolver: coefficient lists (growing triplets), a dense B and the
   solver context, on CHOLMOD. Lists and B are allocated here and freed with free(). */
#include <stdlib.h>
#include <string.h>
#include <cholmod.h>

typedef struct
{
    cholmod_common c;
    cholmod_factor *L;
} context;

context *mc_new_context(void)
{
    context *s = calloc(1, sizeof *s);
    if (s)
        cholmod_start(&s->c);
    return s;
}

void *mc_free_context(context *s, unsigned flags)
{
    if (!s)
        return NULL;
    cholmod_free_factor(&s->L, &s->c);
    cholmod_finish(&s->c);
    if (flags & 1)
        free(s);
    return s;
}

void mc_final_pack(context *s, int flag)
{
    if (s)
        s->c.final_pack = flag;
}

int mc_is_ll(context *s)
{
    return s && s->L && s->L->is_ll;
}

cholmod_triplet *mc_new_list(void)
{
    cholmod_triplet *T = calloc(1, sizeof *T);
    if (T)
    {
        T->itype = CHOLMOD_INT;
        T->xtype = CHOLMOD_REAL;
        T->dtype = CHOLMOD_DOUBLE;
    }
    return T;
}

void *mc_free_list(cholmod_triplet *T, unsigned flags)
{
    if (!T)
        return NULL;
    free(T->i);
    free(T->j);
    free(T->x);
    T->i = T->j = T->x = NULL;
    T->nnz = T->nzmax = 0;
    if (flags & 1)
        free(T);
    return T;
}

/* Appends (i, j, v); duplicates are summed when the list becomes a sparse matrix. */
void mc_add(cholmod_triplet *T, int i, int j, double v)
{
    if (!T || i < 0 || j < 0)
        return;
    if (T->nnz == T->nzmax)
    {
        size_t n = T->nzmax ? 2 * T->nzmax : 16;
        void *a = realloc(T->i, n * sizeof(int)), *b, *x;
        if (a)
            T->i = a;
        if ((b = realloc(T->j, n * sizeof(int))))
            T->j = b;
        if ((x = realloc(T->x, n * sizeof(double))))
            T->x = x;
        if (!a || !b || !x)
            return;
        T->nzmax = n;
    }
    ((int *)T->i)[T->nnz] = i;
    ((int *)T->j)[T->nnz] = j;
    ((double *)T->x)[T->nnz++] = v;
    if ((size_t)i >= T->nrow)
        T->nrow = i + 1;
    if ((size_t)j >= T->ncol)
        T->ncol = j + 1;
}

/* Drops every entry at (i, j), then appends v there. */
void mc_set(cholmod_triplet *T, int i, int j, double v)
{
    size_t k, n = 0;
    if (!T)
        return;
    int *ti = T->i, *tj = T->j;
    double *tx = T->x;
    for (k = 0; k < T->nnz; k++)
        if (ti[k] != i || tj[k] != j)
        {
            ti[n] = ti[k];
            tj[n] = tj[k];
            tx[n++] = tx[k];
        }
    T->nnz = n;
    mc_add(T, i, j, v);
}

cholmod_dense *mc_new_dense(void)
{
    cholmod_dense *B = calloc(1, sizeof *B);
    if (B)
    {
        B->xtype = CHOLMOD_REAL;
        B->dtype = CHOLMOD_DOUBLE;
    }
    return B;
}

void *mc_free_dense(cholmod_dense *B, unsigned flags)
{
    if (!B)
        return NULL;
    free(B->x);
    B->x = NULL;
    B->nrow = B->ncol = B->nzmax = B->d = 0;
    if (flags & 1)
        free(B);
    return B;
}

/* B(i, j) = v, column-major; B grows (zero-filled) to hold (i, j). */
void mc_set_dense(cholmod_dense *B, int i, int j, double v)
{
    if (!B || i < 0 || j < 0)
        return;
    if ((size_t)i >= B->nrow || (size_t)j >= B->ncol)
    {
        size_t r = (size_t)i >= B->nrow ? (size_t)i + 1 : B->nrow;
        size_t c = (size_t)j >= B->ncol ? (size_t)j + 1 : B->ncol, q;
        double *x = calloc(r * c, sizeof(double));
        if (!x)
            return;
        for (q = 0; q < B->ncol; q++)
            memcpy(x + q * r, (double *)B->x + q * B->d, B->nrow * sizeof(double));
        free(B->x);
        B->x = x;
        B->nrow = B->d = r;
        B->ncol = c;
        B->nzmax = r * c;
    }
    ((double *)B->x)[i + j * B->d] = v;
}

/* Factorises A'A: A's list read with rows and columns swapped is A' (n x m), and CHOLMOD
   factors an unsymmetric A' as A'(A')' = A'A. A failed factor is dropped. */
int mc_factor_at(context *s, cholmod_triplet *A)
{
    if (!s || !A || !A->nnz)
        return 0;
    cholmod_triplet T = *A;
    T.i = A->j;
    T.j = A->i;
    T.nrow = A->ncol;
    T.ncol = A->nrow;
    cholmod_sparse *At = cholmod_triplet_to_sparse(&T, T.nnz, &s->c);
    cholmod_free_factor(&s->L, &s->c);
    if (At)
        s->L = cholmod_analyze(At, &s->c);
    int ok = s->L && cholmod_factorize(At, s->L, &s->c) && s->L->minor == s->L->n;
    cholmod_free_sparse(&At, &s->c);
    if (!ok)
        cholmod_free_factor(&s->L, &s->c);
    return ok;
}

/* LDL' + CC' (update) or LDL' - CC' (downdate); C's rows are put in the factor's order first.
   False when the result is not positive definite. */
static int updown(context *s, cholmod_triplet *C, int update)
{
    if (!s || !s->L || !C || !C->nnz || C->nrow > s->L->n)
        return 0;
    cholmod_triplet T = *C;
    T.nrow = s->L->n;
    cholmod_sparse *S = cholmod_triplet_to_sparse(&T, T.nnz, &s->c), *P = NULL;
    if (S)
        P = cholmod_submatrix(S, s->L->Perm, s->L->n, NULL, -1, 1, 1, &s->c);
    int ok = P && cholmod_updown(update, P, s->L, &s->c) && s->c.status == CHOLMOD_OK;
    size_t j;
    /* the factor is now simplicial LDL': D(j,j) heads column j and stays positive only while
       the matrix is positive definite */
    for (j = 0; ok && j < s->L->n; j++)
        ok = ((double *)s->L->x)[((int *)s->L->p)[j]] > 0;
    cholmod_free_sparse(&S, &s->c);
    cholmod_free_sparse(&P, &s->c);
    return ok;
}

int mc_update(context *s, cholmod_triplet *C)
{
    return updown(s, C, 1);
}

int mc_downdate(context *s, cholmod_triplet *C)
{
    return updown(s, C, 0);
}
