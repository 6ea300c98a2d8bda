/*
 * Stand-in for the native engine elletor_core, written from its callers (Core/Pricing/Cart.cs,
 * Core/Services/SalesService.cs): not the real library.
 * This file: elletor_calculate (line gross, promotions, order discount, taxes) and elletor_refund
 * (proportional refund shares). Amounts are exact: __int128 counts of 10^-12, rounded half away
 * from zero. Errors unwind with longjmp to the export, which frees everything.
 */
#include <setjmp.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>
#include <cjson/cJSON.h>
#include "elletor_core.h"

typedef __int128 dec;
#define ONE     ((dec)1000000000000LL)  /* 1.00 in counts of 10^-12 */
#define CENT    ((dec)10000000000LL)    /* 0.01 */
#define HUNDRED (100 * ONE)

/* ---- per-call context: an error jumps back to run(), which frees the call's memory ---- */

typedef union blk { union blk *next; max_align_t align; } blk;
typedef struct { jmp_buf jb; int32_t rc; blk *mem; cJSON *in, *out; } ctx;

static void fail(ctx *c, int32_t code) { c->rc = code; longjmp(c->jb, 1); }
#define BAD(c) fail(c, ELLETOR_ERR_INPUT)

static void *zalloc(ctx *c, size_t n, size_t size)
{
    blk *b = calloc(1, sizeof(blk) + (n ? n : 1) * size);
    if (b == NULL) fail(c, ELLETOR_ERR_INTERNAL);
    b->next = c->mem;
    c->mem = b;
    return b + 1;
}

static int32_t run(const char *in_json, char *out, int32_t cap, void (*fn)(ctx *))
{
    ctx *c = calloc(1, sizeof *c);
    if (c == NULL) return ELLETOR_ERR_INTERNAL;
    if (setjmp(c->jb) == 0) {
        if (in_json == NULL || !cJSON_IsObject(c->in = cJSON_Parse(in_json))) BAD(c);
        if ((c->out = cJSON_CreateObject()) == NULL) fail(c, ELLETOR_ERR_INTERNAL);
        fn(c);
        char *s = cJSON_PrintUnformatted(c->out);
        if (s == NULL) fail(c, ELLETOR_ERR_INTERNAL);
        c->rc = elletor_put(s, out, cap);
        free(s);
    }
    int32_t rc = c->rc;
    cJSON_Delete(c->in);
    cJSON_Delete(c->out);
    for (blk *b = c->mem, *next; b != NULL; b = next) { next = b->next; free(b); }
    free(c);
    return rc;
}

/* ---- exact decimals ---- */

static dec add(ctx *c, dec a, dec b) { dec r; if (__builtin_add_overflow(a, b, &r)) BAD(c); return r; }
static dec sub(ctx *c, dec a, dec b) { dec r; if (__builtin_sub_overflow(a, b, &r)) BAD(c); return r; }
static dec mul(ctx *c, dec a, dec b) { dec r; if (__builtin_mul_overflow(a, b, &r)) BAD(c); return r; }
static dec dmin(dec a, dec b) { return a < b ? a : b; }
static dec dmax(dec a, dec b) { return a > b ? a : b; }
static dec dabs(dec a) { return a < 0 ? -a : a; }

/* a × b / d with one rounding, half away from zero. */
static dec muldiv(ctx *c, dec a, dec b, dec d)
{
    dec n = mul(c, a, b);
    if (d <= 0) { if (d == 0) BAD(c); n = sub(c, 0, n); d = -d; }
    dec q = n / d, r = dabs(n % d);
    if (r >= d - r) q += n < 0 ? -1 : 1;
    return q;
}

static dec r2(ctx *c, dec v) { return mul(c, muldiv(c, v, 1, CENT), CENT); }                     /* R2(v) */
static dec r2q(ctx *c, dec a, dec b, dec d) { return mul(c, muldiv(c, a, b, mul(c, d, CENT)), CENT); } /* R2(a×b/d) */

static int isws(int ch) { return ch == ' ' || (ch >= '\t' && ch <= '\r'); }
static int isdig(int ch) { return ch >= '0' && ch <= '9'; }

/* [ws][sign]digits[.digits][e[sign]digits][ws]; digits past the 12th decimal are rounded. */
static dec parse_dec(ctx *c, const char *s)
{
    const char *p = s, *d0, *d1 = NULL;
    long n0, n1 = 0, e = 0;
    int neg = 0;
    while (isws(*p)) p++;
    if (*p == '+' || *p == '-') neg = *p++ == '-';
    for (d0 = p; isdig(*p); p++) {}
    n0 = p - d0;
    if (*p == '.') { for (d1 = ++p; isdig(*p); p++) {} n1 = p - d1; }
    if (n0 + n1 == 0) BAD(c);
    if (*p == 'e' || *p == 'E') {
        int eneg = 0;
        if (*++p == '+' || *p == '-') eneg = *p++ == '-';
        if (!isdig(*p)) BAD(c);
        for (; isdig(*p); p++) if (e < 1000000) e = e * 10 + (*p - '0');
        if (eneg) e = -e;
    }
    while (isws(*p)) p++;
    if (*p) BAD(c);
    long n = n0 + n1, keep = n + e - n1 + 12;  /* digits worth at least 10^-12 */
#define DIGIT(j) (((j) < n0 ? d0[j] : d1[(j) - n0]) - '0')
    dec v = 0;
    for (long j = 0; j < keep; j++) v = add(c, mul(c, v, 10), j < n ? DIGIT(j) : 0);
    if (keep >= 0 && keep < n && DIGIT(keep) >= 5) v = add(c, v, 1);
#undef DIGIT
    return neg ? -v : v;
}

/* Two decimals, never "-0.00". */
static void fmt2(ctx *c, dec v, char *buf)
{
    dec cents = muldiv(c, v, 1, CENT);
    unsigned __int128 u = cents < 0 ? -(unsigned __int128)cents : (unsigned __int128)cents;
    char t[48];
    int i = 0;
    do { t[i++] = (char)('0' + (int)(u % 10)); u /= 10; if (i == 2) t[i++] = '.'; } while (u != 0 || i < 4);
    if (cents < 0) *buf++ = '-';
    while (i > 0) *buf++ = t[--i];
    *buf = '\0';
}

/* ---- JSON in ---- */

static cJSON *item(cJSON *o, const char *k)
{
    cJSON *i = cJSON_GetObjectItemCaseSensitive(o, k);
    return cJSON_IsNull(i) ? NULL : i;
}

static const char *jstr(ctx *c, cJSON *o, const char *k)
{
    cJSON *i = item(o, k);
    if (i != NULL && !cJSON_IsString(i)) BAD(c);
    return i ? i->valuestring : NULL;
}

static dec jdec(ctx *c, cJSON *o, const char *k)
{
    const char *s = jstr(c, o, k);
    return s == NULL || *s == '\0' ? 0 : parse_dec(c, s);
}

static int jbool(ctx *c, cJSON *o, const char *k)
{
    cJSON *i = item(o, k);
    if (i != NULL && !cJSON_IsBool(i)) BAD(c);
    return cJSON_IsTrue(i);
}

/* Integral number in [lo, hi]; returns 0 (and *v = 0) when missing or null. */
static int jint(ctx *c, cJSON *o, const char *k, double lo, double hi, long long *v)
{
    cJSON *i = item(o, k);
    *v = 0;
    if (i == NULL) return 0;
    if (!cJSON_IsNumber(i)) BAD(c);
    double d = i->valuedouble;
    if (!(d >= lo && d <= hi) || d != (double)(long long)d) BAD(c);
    *v = (long long)d;
    return 1;
}

/* The objects of array k (missing or null: none). */
static cJSON **elems(ctx *c, cJSON *o, const char *k, int *n)
{
    cJSON *a = item(o, k), *e;
    if (a != NULL && !cJSON_IsArray(a)) BAD(c);
    *n = cJSON_GetArraySize(a);
    cJSON **v = zalloc(c, (size_t)*n, sizeof *v);
    int i = 0;
    cJSON_ArrayForEach(e, a) { if (!cJSON_IsObject(e)) BAD(c); v[i++] = e; }
    return v;
}

/* The comma list's item that starts at p, trimmed to [*a, *b); returns the comma after it or the end. */
static const char *list_item(const char *p, const char **a, const char **b)
{
    const char *e = strchr(p, ',');
    if (e == NULL) e = p + strlen(p);
    for (*a = p, *b = e; *a < *b && isws(**a); (*a)++) {}
    while (*b > *a && isws((*b)[-1])) (*b)--;
    return e;
}

/* Whether id is an item of the comma list (items trimmed, exact match; an empty id never matches). */
static int in_list(const char *list, const char *id)
{
    size_t n = id ? strlen(id) : 0;
    if (list == NULL || n == 0) return 0;
    for (const char *p = list, *a, *b;;) {
        const char *e = list_item(p, &a, &b);
        if ((size_t)(b - a) == n && memcmp(a, id, n) == 0) return 1;
        if (*e == '\0') return 0;
        p = e + 1;
    }
}

/* ---- JSON out ---- */

static void chk(ctx *c, const void *p) { if (p == NULL) fail(c, ELLETOR_ERR_INTERNAL); }
static void put_dec(ctx *c, cJSON *o, const char *k, dec v) { char b[48]; fmt2(c, v, b); chk(c, cJSON_AddStringToObject(o, k, b)); }
static void put_str(ctx *c, cJSON *o, const char *k, const char *s) { chk(c, cJSON_AddStringToObject(o, k, s)); }
static void put_int(ctx *c, cJSON *o, const char *k, int v) { chk(c, cJSON_AddNumberToObject(o, k, v)); }
static cJSON *put_arr(ctx *c, cJSON *o, const char *k) { cJSON *a = cJSON_AddArrayToObject(o, k); chk(c, a); return a; }

static cJSON *new_obj(ctx *c, cJSON *arr)
{
    cJSON *o = cJSON_CreateObject();
    if (o == NULL || !cJSON_AddItemToArray(arr, o)) { cJSON_Delete(o); fail(c, ELLETOR_ERR_INTERNAL); }
    return o;
}

/* ALLOC: splits total (whole cents, >= 0) by weights (>= 0); shares are truncated to cents and the
 * leftover cents go to the largest remainders (ties: lower index). Adds the shares to acc. */
static void alloc_add(ctx *c, dec total, const dec *w, int n, dec *acc)
{
    dec W = 0, T = total / CENT, given = 0;
    for (int i = 0; i < n; i++) W = add(c, W, w[i]);
    if (T <= 0 || W <= 0) return;
    dec *sh = zalloc(c, (size_t)n, sizeof *sh), *rem = zalloc(c, (size_t)n, sizeof *rem);
    for (int i = 0; i < n; i++) {
        dec x = mul(c, T, w[i]);
        sh[i] = x / W;
        rem[i] = x % W;
        given += sh[i];
    }
    for (dec left = T - given; left > 0; left--) {
        int best = -1;
        for (int i = 0; i < n; i++) if (w[i] > 0 && (best < 0 || rem[i] > rem[best])) best = i;
        rem[best] = -1;
        sh[best]++;
    }
    for (int i = 0; i < n; i++) acc[i] = add(c, acc[i], mul(c, sh[i], CENT));
}

/* ---- elletor_calculate ---- */

enum { K_UNKNOWN, K_MULTI_BUY, K_BUY_GET, K_PERCENT_OFF, K_THRESHOLD };

typedef struct {
    const char *pid, *cid, *rate_ids;
    dec price, qty, gross, promo, order, tax;
    int deposit, weight, exempt, disc, claimed, pidx;
} line_t;
typedef struct { const char *id; dec rate; int def; } rate_t;
typedef struct {
    int kind, all, pos;
    const char *cats, *prods;
    long long qty, sort;
    double created;
    dec value, min, amount;
} promo_t;
typedef struct { dec price, units; int line; } run_t;  /* a line's units, for multi_buy / buy_get */

static int cmp_promo(const void *a, const void *b)
{
    const promo_t *x = *(promo_t *const *)a, *y = *(promo_t *const *)b;
    if (x->sort != y->sort) return x->sort < y->sort ? -1 : 1;
    if (x->created != y->created) return x->created < y->created ? -1 : 1;
    return x->pos - y->pos;
}

static int cmp_run(const void *a, const void *b)
{
    const run_t *x = a, *y = b;
    if (x->price != y->price) return x->price > y->price ? -1 : 1;
    return x->line - y->line;
}

/* A discountable line the promotion reaches and no earlier promotion has claimed. */
static int candidate(const line_t *l, const promo_t *p)
{
    return l->disc && !l->claimed && (p->all || in_list(p->prods, l->pid) || in_list(p->cats, l->cid));
}

/* Discount d[i] (whole cents) of one line-level promotion on each line. */
static void line_promo(ctx *c, const promo_t *p, const line_t *L, int n, dec *d)
{
    int multi = p->kind == K_MULTI_BUY;
    dec pct = dmin(p->value, HUNDRED);
    if (p->value <= 0) return;
    if (p->kind == K_PERCENT_OFF) {
        for (int i = 0; i < n; i++) if (candidate(&L[i], p)) d[i] = r2q(c, L[i].gross, pct, HUNDRED);
        return;
    }
    if (p->qty < (multi ? 2 : 1)) return;
    /* Units sorted by price, highest first, then line order; groups of N consecutive units. */
    run_t *r = zalloc(c, (size_t)n, sizeof *r);
    dec *acc = zalloc(c, (size_t)n, sizeof *acc), *w = zalloc(c, (size_t)n, sizeof *w);
    dec N = multi ? p->qty : p->qty + 1, left = 0;
    int m = 0, j = 0;
    for (int i = 0; i < n; i++)
        if (candidate(&L[i], p) && !L[i].weight && L[i].qty % ONE == 0) r[m++] = (run_t){ L[i].price, L[i].qty / ONE, i };
    qsort(r, (size_t)m, sizeof *r, cmp_run);
    if (m > 0) left = r[0].units;
    while (j < m) {
        if (left >= N) {  /* whole groups within one line */
            dec g = left / N;
            if (multi) {
                dec dg = r2(c, sub(c, mul(c, N, r[j].price), p->value));
                if (dg > 0) d[r[j].line] = add(c, d[r[j].line], mul(c, g, dg));
            } else acc[r[j].line] = add(c, acc[r[j].line], mul(c, g, muldiv(c, r[j].price, pct, HUNDRED)));
            left -= g * N;
            if (left == 0 && ++j < m) left = r[j].units;
            continue;
        }
        /* one group spread over several lines */
        dec need = N, sum = 0;
        int last = j;
        memset(w, 0, (size_t)n * sizeof *w);
        while (need > 0 && j < m) {
            dec take = dmin(left, need);
            w[r[j].line] = mul(c, take, r[j].price);
            sum = add(c, sum, w[r[j].line]);
            last = j;
            need -= take;
            left -= take;
            if (left == 0 && ++j < m) left = r[j].units;
        }
        if (need > 0) break;  /* incomplete group: no discount */
        if (multi) {
            dec dg = r2(c, sub(c, sum, p->value));
            if (dg > 0) alloc_add(c, dg, w, n, d);
        } else acc[r[last].line] = add(c, acc[r[last].line], muldiv(c, r[last].price, pct, HUNDRED));
    }
    if (!multi) for (int i = 0; i < n; i++) d[i] = r2(c, acc[i]);
}

/* Spreadsheet-style code of tax rate index i: A..Z, AA, AB, ... */
static void code_at(int i, char *b)
{
    char t[16];
    int n = 0;
    for (unsigned v = (unsigned)i + 1; v > 0; v = (v - 1) / 26) t[n++] = (char)('A' + (v - 1) % 26);
    while (n > 0) *b++ = t[--n];
    *b = '\0';
}

static void calculate(ctx *c)
{
    int nl, nr, np, ns = 0;
    cJSON **jl = elems(c, c->in, "lines", &nl), **jr = elems(c, c->in, "tax_rates", &nr);
    cJSON **jp = elems(c, c->in, "promotions", &np);
    line_t *L = zalloc(c, (size_t)nl, sizeof *L);
    rate_t *R = zalloc(c, (size_t)nr, sizeof *R);
    promo_t *P = zalloc(c, (size_t)np, sizeof *P), **S = zalloc(c, (size_t)np, sizeof *S);
    long long dtype, today, lo, hi;
    jint(c, c->in, "discount_type", -2147483648.0, 2147483647.0, &dtype);
    jint(c, c->in, "today", -9.2e18, 9.2e18, &today);
    dec dval = jdec(c, c->in, "discount_value");
    int incl = jbool(c, c->in, "prices_include_tax");

    for (int k = 0; k < nr; k++)
        R[k] = (rate_t){ jstr(c, jr[k], "id"), jdec(c, jr[k], "rate"), jbool(c, jr[k], "is_default") };
    for (int i = 0; i < nl; i++) {
        line_t *l = &L[i];
        l->pid = jstr(c, jl[i], "product_id");
        l->cid = jstr(c, jl[i], "category_id");
        l->rate_ids = jstr(c, jl[i], "tax_rate_ids");
        l->price = jdec(c, jl[i], "unit_price");
        l->qty = jdec(c, jl[i], "quantity");
        jdec(c, jl[i], "original_price");
        l->deposit = jbool(c, jl[i], "is_deposit");
        jbool(c, jl[i], "is_manual");
        l->weight = jbool(c, jl[i], "sold_by_weight");
        l->exempt = jbool(c, jl[i], "tax_exempt");
        l->gross = r2q(c, l->price, l->qty, ONE);
        l->disc = !l->deposit && l->price > 0 && l->qty > 0;
        l->pidx = -1;
    }
    for (int i = 0; i < np; i++) {
        promo_t *p = &P[i];
        const char *kind = jstr(c, jp[i], "kind");
        cJSON *created = item(jp[i], "created_at");
        p->pos = i;
        p->kind = kind == NULL ? K_UNKNOWN : !strcmp(kind, "multi_buy") ? K_MULTI_BUY : !strcmp(kind, "buy_get") ? K_BUY_GET
            : !strcmp(kind, "percent_off") ? K_PERCENT_OFF : !strcmp(kind, "threshold") ? K_THRESHOLD : K_UNKNOWN;
        p->all = jbool(c, jp[i], "applies_to_all");
        p->cats = jstr(c, jp[i], "category_ids");
        p->prods = jstr(c, jp[i], "product_ids");
        jint(c, jp[i], "quantity", -2147483648.0, 2147483647.0, &p->qty);
        jint(c, jp[i], "sort_order", -2147483648.0, 2147483647.0, &p->sort);
        if (created != NULL && !cJSON_IsNumber(created)) BAD(c);
        p->created = created ? created->valuedouble : 0;
        p->value = jdec(c, jp[i], "value");
        p->min = jdec(c, jp[i], "min_amount");
        int active = jbool(c, jp[i], "active");
        int from = jint(c, jp[i], "start_day", -9.2e18, 9.2e18, &lo), to = jint(c, jp[i], "end_day", -9.2e18, 9.2e18, &hi);
        if (active && p->kind != K_UNKNOWN && (!from || lo <= today) && (!to || today <= hi)) S[ns++] = p;
    }
    qsort(S, (size_t)ns, sizeof *S, cmp_promo);

    /* Line-level promotions in priority order; a line takes the first one that discounts it. */
    dec *d = zalloc(c, (size_t)nl, sizeof *d), *w = zalloc(c, (size_t)nl, sizeof *w);
    for (int s = 0; s < ns; s++) {
        if (S[s]->kind == K_THRESHOLD) continue;
        memset(d, 0, (size_t)nl * sizeof *d);
        line_promo(c, S[s], L, nl, d);
        for (int i = 0; i < nl; i++)
            if (d[i] > 0) {
                L[i].claimed = 1;
                L[i].pidx = S[s]->pos;
                L[i].promo = add(c, L[i].promo, d[i]);
                S[s]->amount = add(c, S[s]->amount, d[i]);
            }
    }

    /* Threshold: the reached one with the highest minimum, spread over the discountable lines. */
    dec basis = 0;
    promo_t *best = NULL;
    for (int i = 0; i < nl; i++)
        if (L[i].disc) basis = add(c, basis, sub(c, L[i].gross, L[i].promo));
    for (int s = 0; s < ns; s++)
        if (S[s]->kind == K_THRESHOLD && S[s]->value > 0 && S[s]->min > 0 && basis >= S[s]->min
            && (best == NULL || S[s]->min > best->min)) best = S[s];
    if (best != NULL) {
        dec t = dmin(r2(c, best->value), basis);
        memset(d, 0, (size_t)nl * sizeof *d);
        for (int i = 0; i < nl; i++) w[i] = L[i].disc ? dmax(0, sub(c, L[i].gross, L[i].promo)) : 0;
        alloc_add(c, t, w, nl, d);
        for (int i = 0; i < nl; i++) {
            L[i].promo = add(c, L[i].promo, d[i]);
            best->amount = add(c, best->amount, d[i]);
        }
    }

    /* Order discount (None 0, Percent 1, Amount 2) over what the promotions left. */
    dec base = 0, od = 0;
    for (int i = 0; i < nl; i++) {
        w[i] = L[i].disc ? dmax(0, sub(c, L[i].gross, L[i].promo)) : 0;
        base = add(c, base, w[i]);
    }
    if (dval > 0 && dtype == 1) od = r2q(c, base, dmin(dval, HUNDRED), HUNDRED);
    else if (dval > 0 && dtype == 2) od = dmin(r2(c, dval), base);
    memset(d, 0, (size_t)nl * sizeof *d);
    alloc_add(c, od, w, nl, d);

    /* Taxes: one rounding per rate; line taxes are cumulative shares of each rate's total. */
    char *use = zalloc(c, (size_t)nl * (size_t)(nr ? nr : 1), 1), *used = zalloc(c, (size_t)nr, 1);
    dec *sb = zalloc(c, (size_t)nr, sizeof *sb), *st = zalloc(c, (size_t)nr, sizeof *st);
    for (int i = 0; i < nl; i++) {
        line_t *l = &L[i];
        char *u = use + (size_t)i * nr;
        int any = 0;
        dec sumr = 0, net, b;
        l->order = d[i];
        net = sub(c, l->gross, add(c, l->promo, l->order));
        if (l->exempt) continue;
        for (int k = 0; k < nr; k++) any |= u[k] = (char)in_list(l->rate_ids, R[k].id);
        for (int k = 0; k < nr; k++) if (!any) u[k] = (char)R[k].def;
        for (int k = 0; k < nr; k++) if (u[k]) { sumr = add(c, sumr, R[k].rate); any = 2; }
        if (any < 2) continue;
        b = incl ? muldiv(c, net, HUNDRED, add(c, HUNDRED, sumr)) : net;
        for (int k = 0; k < nr; k++)
            if (u[k]) {
                dec before = r2(c, st[k]);
                st[k] = add(c, st[k], muldiv(c, b, R[k].rate, HUNDRED));
                sb[k] = add(c, sb[k], b);
                l->tax = add(c, l->tax, sub(c, r2(c, st[k]), before));
                used[k] = 1;
            }
    }

    dec subtotal = 0, promo = 0, order = 0, tax = 0;
    cJSON *pa, *ta, *la;
    for (int i = 0; i < nl; i++) {
        subtotal = add(c, subtotal, L[i].gross);
        promo = add(c, promo, L[i].promo);
        order = add(c, order, L[i].order);
    }
    for (int k = 0; k < nr; k++) if (used[k]) tax = add(c, tax, r2(c, st[k]));
    put_dec(c, c->out, "subtotal", subtotal);
    put_dec(c, c->out, "discount", add(c, promo, order));
    put_dec(c, c->out, "promotion_discount", promo);
    put_dec(c, c->out, "order_discount", order);
    put_dec(c, c->out, "tax", tax);
    put_dec(c, c->out, "total", add(c, sub(c, subtotal, add(c, promo, order)), incl ? 0 : tax));
    pa = put_arr(c, c->out, "promotions");
    for (int s = 0; s < ns; s++)
        if (S[s]->amount > 0) {
            cJSON *o = new_obj(c, pa);
            put_int(c, o, "index", S[s]->pos);
            put_dec(c, o, "amount", S[s]->amount);
        }
    ta = put_arr(c, c->out, "tax_lines");
    for (int k = 0; k < nr; k++)
        if (used[k]) {
            cJSON *o = new_obj(c, ta);
            char code[16];
            code_at(k, code);
            put_int(c, o, "index", k);
            put_str(c, o, "code", code);
            put_dec(c, o, "base", r2(c, sb[k]));
            put_dec(c, o, "amount", r2(c, st[k]));
        }
    la = put_arr(c, c->out, "lines");
    char *codes = zalloc(c, (size_t)nr * 16 + 1, 1);
    for (int i = 0; i < nl; i++) {
        cJSON *o = new_obj(c, la);
        char *e = codes;
        *e = '\0';
        if (!L[i].exempt)
            for (int k = 0; k < nr; k++)
                if (use[(size_t)i * nr + k]) {
                    if (e != codes) *e++ = ',';
                    code_at(k, e);
                    e += strlen(e);
                }
        put_dec(c, o, "gross", L[i].gross);
        put_dec(c, o, "discount", add(c, L[i].promo, L[i].order));
        put_dec(c, o, "promotion", L[i].promo);
        if (L[i].pidx >= 0) put_int(c, o, "promotion_index", L[i].pidx);
        else chk(c, cJSON_AddNullToObject(o, "promotion_index"));
        put_dec(c, o, "tax", L[i].tax);
        put_str(c, o, "tax_codes", codes);
    }
}

ELLETOR_API int32_t elletor_calculate(const char *in_json, char *out, int32_t cap) { return run(in_json, out, cap, calculate); }

/* ---- elletor_refund ---- */

typedef struct { dec qty, done, total, disc, tax; const char *codes; } item_t;
typedef struct { const char *code, *rate_text; dec rate, base, amount; } taxline_t;

static int same(const char *a, const char *b) { return strcmp(a ? a : "", b ? b : "") == 0; }

/* The part of x for units R..A of Q, so that successive shares add up to x exactly. */
static dec share(ctx *c, dec x, dec A, dec R, dec Q)
{
    return sub(c, A == Q ? x : r2q(c, x, A, Q), r2q(c, x, R, Q));
}

static taxline_t *taxlines(ctx *c, const char *k, int *n)
{
    cJSON **j = elems(c, c->in, k, n);
    taxline_t *t = zalloc(c, (size_t)*n, sizeof *t);
    for (int i = 0; i < *n; i++)
        t[i] = (taxline_t){ jstr(c, j[i], "code"), jstr(c, j[i], "rate"), jdec(c, j[i], "rate"),
                            jdec(c, j[i], "base"), jdec(c, j[i], "amount") };
    return t;
}

static void refund(ctx *c)
{
    int ni, nq, no, ne, full = 1;
    cJSON **ji = elems(c, c->in, "items", &ni), **jq = elems(c, c->in, "requests", &nq);
    taxline_t *O = taxlines(c, "original_taxes", &no), *E = taxlines(c, "earlier_taxes", &ne);
    int incl = jbool(c, c->in, "tax_included");
    item_t *I = zalloc(c, (size_t)ni, sizeof *I);
    dec *tsum = zalloc(c, (size_t)no, sizeof *tsum), *nsum = zalloc(c, (size_t)no, sizeof *nsum);
    char *got = zalloc(c, (size_t)no, 1);
    int *ks = zalloc(c, (size_t)no, sizeof *ks);
    for (int i = 0; i < ni; i++)
        I[i] = (item_t){ jdec(c, ji[i], "quantity"), jdec(c, ji[i], "refunded_quantity"), jdec(c, ji[i], "line_total"),
                         jdec(c, ji[i], "discount"), jdec(c, ji[i], "tax"), jstr(c, ji[i], "tax_codes") };

    cJSON *items = put_arr(c, c->out, "items");
    for (int r = 0; r < nq; r++) {
        long long idx;
        jint(c, jq[r], "item", 0, ni - 1, &idx);
        if (idx >= ni) BAD(c);
        item_t *x = &I[idx];
        dec q = jdec(c, jq[r], "quantity"), lt = 0, ds = 0, tx = 0;
        if (q > 0) {
            dec before = x->done;
            x->done = add(c, x->done, q);
            if (x->qty > 0) {
                dec A = dmin(x->done, x->qty), R = dmin(before, x->qty), sumr = 0, net;
                int nk = 0;
                lt = share(c, x->total, A, R, x->qty);
                ds = share(c, x->disc, A, R, x->qty);
                tx = share(c, x->tax, A, R, x->qty);
                net = sub(c, sub(c, lt, ds), incl ? tx : 0);
                /* the item's codes, looked up in the original tax lines */
                for (const char *p = x->codes; p != NULL && *p; ) {
                    const char *a, *b, *e = list_item(p, &a, &b);
                    for (int k = 0; k < no && a < b; k++)
                        if (O[k].code != NULL && strlen(O[k].code) == (size_t)(b - a) && !memcmp(O[k].code, a, (size_t)(b - a))) {
                            int dup = 0;
                            for (int j = 0; j < nk; j++) dup |= ks[j] == k;
                            if (!dup) { ks[nk++] = k; sumr = add(c, sumr, O[k].rate); }
                            break;
                        }
                    p = *e ? e + 1 : e;
                }
                /* tax split in proportion to the rates, the net in full to each code */
                for (int j = 0; j < nk; j++) {
                    int k = ks[j];
                    got[k] = 1;
                    nsum[k] = add(c, nsum[k], net);
                    tsum[k] = add(c, tsum[k], sumr != 0 ? muldiv(c, tx, O[k].rate, sumr) : j == 0 ? tx : 0);
                }
            }
        }
        cJSON *o = new_obj(c, items);
        put_dec(c, o, "line_total", -lt);
        put_dec(c, o, "discount", -ds);
        put_dec(c, o, "tax", -tx);
    }
    for (int i = 0; i < ni; i++) if (I[i].done < I[i].qty) full = 0;
    chk(c, cJSON_AddBoolToObject(c->out, "fully_refunded", full));

    cJSON *taxes = put_arr(c, c->out, "taxes");
    dec cum = 0;
    for (int k = 0; k < no; k++) {
        dec base, amount;
        if (full) {  /* what remains of the original tax line after earlier refunds */
            base = O[k].base;
            amount = O[k].amount;
            for (int e = 0; e < ne; e++)
                if (same(E[e].code, O[k].code) && E[e].rate == O[k].rate) {
                    base = add(c, base, E[e].base);
                    amount = add(c, amount, E[e].amount);
                }
            base = r2(c, base);
            amount = r2(c, amount);
            if (base == 0 && amount == 0) continue;
        } else {
            if (!got[k]) continue;
            dec before = r2(c, cum);
            cum = add(c, cum, tsum[k]);
            base = r2(c, nsum[k]);
            amount = sub(c, r2(c, cum), before);
        }
        cJSON *o = new_obj(c, taxes);
        put_int(c, o, "index", k);
        put_str(c, o, "code", O[k].code ? O[k].code : "");
        put_str(c, o, "rate", O[k].rate_text ? O[k].rate_text : "0");
        put_dec(c, o, "base", -base);
        put_dec(c, o, "amount", -amount);
    }
}

ELLETOR_API int32_t elletor_refund(const char *in_json, char *out, int32_t cap) { return run(in_json, out, cap, refund); }
