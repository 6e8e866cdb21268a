/*
 * Stand-in for the GSACA-K library's gsacak_int, which no registry serves: the generalized
 * suffix array, LCP and document arrays of an int text, by prefix doubling with counting sorts.
 *
 * s[0..n-1] holds the text: 1 ends each document and s[n-1] is 0. Each 1 is a symbol of its own,
 * below every token and above 0, so that no common prefix runs across a document's end.
 * SA[i] is the start of the i-th smallest suffix, LCP[0] = 0 and LCP[i] the common prefix of the
 * suffixes at SA[i-1] and SA[i], DA[i] the 0-based document of SA[i] (the final 0 gets the
 * document count). k is one above the largest symbol. Returns 0, or -1 when memory runs out.
 */
#include <stdlib.h>

static void sort_by_rank(const int *order, int *out, const int *rank, int *count, int n, int m)
{
    int i, sum = 0;
    for (i = 0; i < m; i++) count[i] = 0;
    for (i = 0; i < n; i++) count[rank[order[i]]]++;
    for (i = 0; i < m; i++) { int c = count[i]; count[i] = sum; sum += c; }
    for (i = 0; i < n; i++) out[count[rank[order[i]]]++] = order[i];
}

int gsacak_int(int *s, int *SA, int *LCP, int *DA, int n, int k)
{
    int i, h, d, docs = 0;
    for (i = 0; i < n; i++) docs += s[i] == 1;
    int m = (k + docs > n ? k + docs : n) + 1;
    int *symbol = malloc(sizeof(int) * n), *rank = malloc(sizeof(int) * n);
    int *order = malloc(sizeof(int) * n), *next = malloc(sizeof(int) * n), *count = malloc(sizeof(int) * m);
    if (!symbol || !rank || !order || !next || !count) {
        free(symbol); free(rank); free(order); free(next); free(count);
        return -1;
    }

    /* 0 stays 0, the d-th 1 becomes 1 + d, a token t becomes t - 1 + docs. */
    for (i = 0, d = 0; i < n; i++) {
        DA[i] = d;
        symbol[i] = s[i] == 0 ? 0 : s[i] == 1 ? 1 + d++ : s[i] - 1 + docs;
        rank[i] = symbol[i];
        order[i] = i;
    }
    sort_by_rank(order, SA, rank, count, n, m);

    for (h = 1; ; h *= 2) {
        /* Order by the rank h symbols on (none sorts first), then stably by the own rank. */
        int j = 0, classes = 1;
        for (i = n - h; i < n; i++) order[j++] = i;
        for (i = 0; i < n; i++) if (SA[i] >= h) order[j++] = SA[i] - h;
        sort_by_rank(order, SA, rank, count, n, m);

        next[SA[0]] = 0;
        for (i = 1; i < n; i++) {
            int a = SA[i - 1], b = SA[i];
            int ra = a + h < n ? rank[a + h] : -1, rb = b + h < n ? rank[b + h] : -1;
            if (rank[a] != rank[b] || ra != rb) classes++;
            next[b] = classes - 1;
        }
        for (i = 0; i < n; i++) rank[i] = next[i];
        if (classes == n) break;
    }

    /* Kasai's LCP over the symbols, where each document end differs from every other. */
    LCP[0] = 0;
    for (i = 0, h = 0; i < n; i++) {
        if (rank[i] == 0) { h = 0; continue; }
        int j = SA[rank[i] - 1];
        while (i + h < n && j + h < n && symbol[i + h] == symbol[j + h]) h++;
        LCP[rank[i]] = h;
        if (h > 0) h--;
    }

    for (i = 0; i < n; i++) next[i] = DA[SA[i]];
    for (i = 0; i < n; i++) DA[i] = next[i];

    free(symbol); free(rank); free(order); free(next); free(count);
    return 0;
}
