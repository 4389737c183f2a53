/*
 * Plain stand-in for the native media engine behind Turbine.TurbineMobile (libTurbine.so).
 * It renders no real Flash or PDF: for every family the media it writes is the MML it was
 * given, frame by frame, with each {name} replaced by that variable's value. Variables,
 * frames, scripts, data sets and the media cache are kept for real.
 *
 * Text comes in as NUL-terminated UTF-8 and goes out as NUL-terminated UTF-16 that the engine
 * owns until its next call. Calls that return int give 0 on failure and set lastErrorCode:
 * 1 bad input, missing file or unknown data set, 2 bad format, 3 error.
 *
 * Its own forms:
 * - Frames are numbered from 1; each is written followed by <ShowFrame/>.
 * - An instance is the element of the media whose name attribute is that name; what goes into
 *   it is put after its start tag.
 * - Data set rows are numbered from 0; a value may go into an existing row or the next one.
 *   Rows are comma-separated values, and a value wrapped in 0x1F characters keeps its commas.
 *   The binary form is text: the first line the columns, then a row a line.
 *   A data set in the media: <DataSet name="n"><Row><column>value</column>...</Row>...</DataSet>
 * - Cache expiry: "++SECONDS", counted from the call.
 * Build: gcc -shared -fPIC -o libTurbine.so turbine.c $(xml2-config --cflags --libs) -lpthread
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <time.h>
#include <pthread.h>
#include <libxml/parser.h>
#include <libxml/tree.h>

typedef struct { char *s; size_t n; } Buf;
typedef struct { char *name; int ncols, nrows; char **cols; char ***rows; } DataSet;
typedef struct { char *ref; time_t expires; Buf data; } Cached;

typedef struct {
	int lastErrorCode;
	double devicePixelToTwipScaleFactor;
	char *base;
	int nvars; char **names, **values;
	int nframes, frame; Buf *frames;
	int nsets, lastSet; DataSet *sets;
	char *cacheRef; time_t cacheExpires; int cacheFamily;
	uint16_t *out; Buf mem;
} Turbine;

static Cached *cache;
static int ncache;
static pthread_mutex_t cacheLock = PTHREAD_MUTEX_INITIALIZER;

#define S(x) ((x) ? (x) : "")

static void *grow(void *p, size_t n)
{
	if (!(p = realloc(p, n ? n : 1))) abort();
	return p;
}

static void ins(Buf *b, size_t at, const char *s, size_t n)
{
	b->s = grow(b->s, b->n + n + 1);
	memmove(b->s + at + n, b->s + at, b->n - at);
	memcpy(b->s + at, s, n);
	b->s[b->n += n] = 0;
}

static void app(Buf *b, const char *s) { ins(b, b->n, s, strlen(s)); }

static void esc(Buf *b, const char *s)
{
	for (; *s; s++) {
		const char *r = *s == '&' ? "&amp;" : *s == '<' ? "&lt;" : *s == '>' ? "&gt;" : *s == '"' ? "&quot;" : NULL;
		if (r) app(b, r); else ins(b, b->n, s, 1);
	}
}

static int fail(Turbine *t, int code) { t->lastErrorCode = code; return 0; }

static uint16_t *wide(Turbine *t, const char *s)
{
	uint16_t *o = t->out = grow(t->out, (strlen(s) + 1) * 2);
	while (*s) {
		unsigned c = (unsigned char)*s++;
		int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (extra) c &= 0x3F >> extra;
		while (extra-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
		if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | c >> 10; *o++ = 0xDC00 | (c & 0x3FF); }
		else *o++ = c;
	}
	*o = 0;
	return t->out;
}

/* A relative location is under the base directory. */
static FILE *openFile(Turbine *t, const char *loc, const char *mode)
{
	char *p = NULL;
	if (asprintf(&p, "%s%s%s", *S(loc) == '/' ? "" : t->base, *S(loc) == '/' ? "" : "/", S(loc)) < 0) abort();
	FILE *f = fopen(p, mode);
	free(p);
	return f;
}

/* The file's text, or NULL with code 1. */
static char *slurp(Turbine *t, const char *loc)
{
	char *text = NULL;
	FILE *f;
	long n;
	if ((f = openFile(t, loc, "rb")) && fseek(f, 0, SEEK_END) == 0 && (n = ftell(f)) >= 0) {
		rewind(f);
		text = grow(NULL, n + 1);
		text[fread(text, 1, n, f)] = 0;
	}
	if (f) fclose(f);
	if (!text) fail(t, 1);
	return text;
}

static int var(Turbine *t, const char *name)
{
	for (int i = 0; i < t->nvars; i++) if (!strcmp(t->names[i], name)) return i;
	return -1;
}

static const char *value(Turbine *t, const char *name)
{
	int i = var(t, S(name));
	return i < 0 ? "" : t->values[i];
}

static void setvar(Turbine *t, const char *name, const char *v)
{
	int i = var(t, name);
	if (i < 0) {
		t->names = grow(t->names, (t->nvars + 1) * sizeof(char *));
		t->values = grow(t->values, (t->nvars + 1) * sizeof(char *));
		t->names[i = t->nvars++] = strdup(name);
	}
	else free(t->values[i]);
	t->values[i] = strdup(v);
}

static void clearMedia(Turbine *t)
{
	for (int i = 0; i < t->nframes; i++) free(t->frames[i].s);
	t->frames = grow(t->frames, sizeof(Buf));
	t->frames[0] = (Buf){ 0 };
	t->nframes = t->frame = 1;
}

static Buf *current(Turbine *t) { return &t->frames[t->frame - 1]; }

/* The value of attribute name inside the tag at p, or NULL. */
static char *attr(const char *p, const char *name)
{
	const char *end = strchr(p, '>');
	size_t n = strlen(name);
	for (p = strchr(p, ' '); p && (!end || p < end); p = strchr(p + 1, ' ')) {
		const char *a = p + 1 + strspn(p + 1, " \t\r\n");
		if (!strncmp(a, name, n) && a[n] == '=' && (a[n + 1] == '"' || a[n + 1] == '\'')) {
			const char *v = a + n + 2, *e = strchr(v, a[n + 1]);
			return e ? strndup(v, e - v) : NULL;
		}
	}
	return NULL;
}

/* Puts text after the start tag of the element named inst (in any frame), else into the current frame. */
static int place(Turbine *t, const char *inst, const char *text)
{
	if (!*S(inst)) { app(current(t), text); return 1; }
	for (int f = 0; f < t->nframes; f++) {
		for (char *p = t->frames[f].s ? strchr(t->frames[f].s, '<') : NULL; p; p = strchr(p + 1, '<')) {
			char *name = attr(p, "name"), *gt = strchr(p, '>');
			int found = name && gt && !strcmp(name, inst);
			free(name);
			if (!found) continue;
			if (gt[-1] != '/') { ins(&t->frames[f], gt + 1 - t->frames[f].s, text, strlen(text)); return 1; }
			/* an empty element <X name="i"/> becomes <X name="i">text</X> */
			Buf b = { 0 };
			app(&b, ">"); app(&b, text); app(&b, "</");
			ins(&b, b.n, p + 1, strcspn(p + 1, " \t\r\n/>")); app(&b, ">");
			size_t at = gt - 1 - t->frames[f].s;
			memmove(gt - 1, gt + 1, strlen(gt + 1) + 1);
			t->frames[f].n -= 2;
			ins(&t->frames[f], at, b.s, b.n);
			free(b.s);
			return 1;
		}
	}
	return fail(t, 3);
}

/* ---- data sets ---- */

static void freeList(char **v, int n)
{
	for (int i = 0; i < n; i++) free(v[i]);
	free(v);
}

/* Comma-separated values, a value wrapped in 0x1F keeping its commas; -1 for a bad form. */
static int split(const char *s, char ***out)
{
	char **v = NULL;
	int n = 0;
	for (;;) {
		const char *e;
		size_t len;
		if (*s == 0x1F) {
			if (!(e = strchr(++s, 0x1F)) || (e[1] && e[1] != ',')) { freeList(v, n); return -1; }
			len = e++ - s;
		}
		else len = (e = s + strcspn(s, ",")) - s;
		v = grow(v, (n + 1) * sizeof(char *));
		v[n++] = strndup(s, len);
		if (!*e) break;
		s = e + 1;
	}
	*out = v;
	return n;
}

static DataSet *findSet(Turbine *t, const char *name)
{
	for (int i = 0; i < t->nsets; i++) if (!strcmp(t->sets[i].name, S(name))) return &t->sets[i];
	return NULL;
}

static int column(DataSet *d, const char *name)
{
	for (int i = 0; i < d->ncols; i++) if (!strcmp(d->cols[i], name)) return i;
	return -1;
}

static char **addRow(DataSet *d)
{
	char **row = grow(NULL, d->ncols * sizeof(char *));
	for (int i = 0; i < d->ncols; i++) row[i] = strdup("");
	d->rows = grow(d->rows, (d->nrows + 1) * sizeof(char **));
	return d->rows[d->nrows++] = row;
}

static int addColumn(DataSet *d, const char *name)
{
	d->cols = grow(d->cols, (d->ncols + 1) * sizeof(char *));
	d->cols[d->ncols] = strdup(name);
	for (int r = 0; r < d->nrows; r++) {
		d->rows[r] = grow(d->rows[r], (d->ncols + 1) * sizeof(char *));
		d->rows[r][d->ncols] = strdup("");
	}
	return d->ncols++;
}

static void freeSet(DataSet *d)
{
	for (int r = 0; r < d->nrows; r++) freeList(d->rows[r], d->ncols);
	freeList(d->cols, d->ncols);
	free(d->rows);
	free(d->name);
}

static void setCell(DataSet *d, int col, unsigned row, const char *v)
{
	if (row == (unsigned)d->nrows) addRow(d);
	free(d->rows[row][col]);
	d->rows[row][col] = strdup(v);
}

static int appendRow(Turbine *t, DataSet *d, const char *text)
{
	char **v;
	int n = split(text, &v);
	if (n != d->ncols) { if (n >= 0) freeList(v, n); return fail(t, 2); }
	d->rows = grow(d->rows, (d->nrows + 1) * sizeof(char **));
	d->rows[d->nrows++] = v;
	return 1;
}

static DataSet *makeSet(Turbine *t, const char *name, const char *columns)
{
	char **cols;
	int n;
	if (!*S(name)) return fail(t, 1), NULL;
	if ((n = split(S(columns), &cols)) < 0) return fail(t, 2), NULL;
	for (int i = 0; i < n; i++) if (!*cols[i]) { freeList(cols, n); return fail(t, 2), NULL; }
	DataSet *d = findSet(t, name);
	if (d) freeSet(d);
	else {
		t->sets = grow(t->sets, (t->nsets + 1) * sizeof(DataSet));
		d = &t->sets[t->nsets++];
	}
	*d = (DataSet){ strdup(name), n, 0, cols, NULL };
	t->lastSet = d - t->sets;
	return d;
}

static void writeSet(Buf *b, DataSet *d, const char *id)
{
	app(b, "<DataSet name=\""); esc(b, d->name);
	if (*S(id)) { app(b, "\" id=\""); esc(b, id); }
	app(b, "\">");
	for (int r = 0; r < d->nrows; r++) {
		app(b, "<Row>");
		for (int c = 0; c < d->ncols; c++) {
			app(b, "<"); app(b, d->cols[c]); app(b, ">");
			esc(b, d->rows[r][c]);
			app(b, "</"); app(b, d->cols[c]); app(b, ">");
		}
		app(b, "</Row>");
	}
	app(b, "</DataSet>");
}

static void xmlRows(DataSet *d, xmlNodePtr n, const char *rowTag)
{
	for (; n; n = n->next) {
		if (n->type != XML_ELEMENT_NODE) continue;
		if (strcmp((char *)n->name, rowTag)) { xmlRows(d, n->children, rowTag); continue; }
		char **row = addRow(d);
		for (xmlNodePtr c = n->children; c; c = c->next) {
			int k = c->type == XML_ELEMENT_NODE ? column(d, (char *)c->name) : -1;
			if (k < 0) continue;
			xmlChar *v = xmlNodeGetContent(c);
			free(row[k]);
			row[k] = strdup((char *)v);
			xmlFree(v);
		}
	}
}

static int xmlSet(Turbine *t, const char *text, const char *name, const char *rowTag, const char *columnTags)
{
	xmlDocPtr doc = xmlReadMemory(text, strlen(text), NULL, "UTF-8", XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
	DataSet *d;
	if (!doc) return fail(t, 2);
	if ((d = makeSet(t, name, columnTags))) xmlRows(d, xmlDocGetRootElement(doc), S(rowTag));
	xmlFreeDoc(doc);
	return d != NULL;
}

static int binarySet(Turbine *t, const char *text, const char *name)
{
	char *copy = strdup(text), *save, *line = strtok_r(copy, "\n", &save);
	DataSet *d = NULL;
	if (line) line[strcspn(line, "\r")] = 0;
	if (!line || !(d = makeSet(t, name, line))) { free(copy); return fail(t, 2); }
	while ((line = strtok_r(NULL, "\n", &save))) {
		line[strcspn(line, "\r")] = 0;
		if (*line && !appendRow(t, d, line)) break;
	}
	free(copy);
	return t->lastErrorCode == 0;
}

/* ---- media ---- */

static void render(Turbine *t, Buf *out)
{
	out->n = 0;
	ins(out, 0, "", 0);
	for (int f = 0; f < t->nframes; f++) {
		for (const char *s = S(t->frames[f].s); *s; s++) {
			size_t n = *s == '{' ? strspn(s + 1, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789_.") : 0;
			if (n && s[n + 1] == '}') {
				char *name = strndup(s + 1, n);
				app(out, value(t, name));
				free(name);
				s += n + 1;
			}
			else ins(out, out->n, s, 1);
		}
		app(out, "<ShowFrame/>\n");
	}
}

static int balanced(const char *s)
{
	char stack[256], quote = 0;
	int n = 0;
	for (; *s; s++) {
		if (quote) { if (*s == '\\' && s[1]) s++; else if (*s == quote) quote = 0; }
		else if (*s == '"' || *s == '\'') quote = *s;
		else if (strchr("([{", *s)) { if (n == 256) return 0; stack[n++] = *s == '(' ? ')' : *s == '[' ? ']' : '}'; }
		else if (strchr(")]}", *s) && (!n || stack[--n] != *s)) return 0;
	}
	return !quote && !n;
}

/* ---- the engine's calls ---- */

Turbine *TurbineNew(const char *baseDirectory)
{
	Turbine *t = calloc(1, sizeof(Turbine));
	if (!t) return NULL;
	t->devicePixelToTwipScaleFactor = 20;
	t->base = strdup(S(baseDirectory));
	t->lastSet = -1;
	clearMedia(t);
	return t;
}

int TurbineSetVar(Turbine *t, const char *name, const char *v)
{
	t->lastErrorCode = 0;
	if (!*S(name)) return fail(t, 1);
	setvar(t, name, S(v));
	return 1;
}

uint16_t *TurbineGetVar(Turbine *t, const char *name)
{
	t->lastErrorCode = 0;
	return wide(t, value(t, name));
}

int TurbineGetVarBool(Turbine *t, const char *name, int defaultValue)
{
	const char *v = value(t, name);
	t->lastErrorCode = 0;
	return !*v ? defaultValue : !strcasecmp(v, "true") || atoi(v) != 0;
}

int TurbineGetVarInt(Turbine *t, const char *name, int defaultValue)
{
	const char *v = value(t, name);
	t->lastErrorCode = 0;
	return *v ? atoi(v) : defaultValue;
}

int TurbineLoadVar(Turbine *t, const char *location)
{
	char *text, *save, *line;
	t->lastErrorCode = 0;
	if (!(text = slurp(t, location))) return 0;
	for (line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
		char *eq = strchr(line, '=');
		line[strcspn(line, "\r")] = 0;
		if (!*line) continue;
		if (!eq) { free(text); return fail(t, 2); }
		*eq = 0;
		setvar(t, line, eq + 1);
	}
	free(text);
	return 1;
}

int TurbineLoad(Turbine *t, const char *location, const char *instanceName)
{
	char *text;
	int ok = 1;
	t->lastErrorCode = 0;
	if (!(text = slurp(t, location))) return 0;
	if (instanceName) ok = place(t, instanceName, text);
	else { clearMedia(t); app(current(t), text); }
	free(text);
	return ok;
}

int TurbineInclude(Turbine *t, const char *location)
{
	char *text;
	t->lastErrorCode = 0;
	if (!(text = slurp(t, location))) return 0;
	app(current(t), text);
	free(text);
	return 1;
}

int TurbineCreate(Turbine *t, const char *mmlTags, const char *instanceName)
{
	t->lastErrorCode = 0;
	if (strncmp(S(mmlTags), "<InjectData ", 12)) return place(t, instanceName, S(mmlTags));
	char *name = attr(mmlTags, "dataset"), *inst = attr(mmlTags, "instance"), *id = attr(mmlTags, "id");
	DataSet *d = findSet(t, name);
	Buf b = { 0 };
	int ok = d ? (writeSet(&b, d, id), place(t, inst, b.s)) : fail(t, 1);
	free(name); free(inst); free(id); free(b.s);
	return ok;
}

int TurbineScript(Turbine *t, const char *script)
{
	t->lastErrorCode = 0;
	if (!balanced(S(script))) return fail(t, 2);
	app(current(t), "<Script>");
	app(current(t), script);
	app(current(t), "</Script>");
	return 1;
}

static void publishStart(Buf *b, const char *toFormat, const char *arrayName)
{
	app(b, "<Publish");
	if (*S(toFormat)) { app(b, " format=\""); esc(b, toFormat); app(b, "\""); }
	if (*S(arrayName)) { app(b, " array=\""); esc(b, arrayName); app(b, "\""); }
	app(b, ">");
}

int TurbinePublishVar(Turbine *t, const char *varNames, const char *toFormat, const char *arrayName, const char *instanceName)
{
	char **names;
	int n, ok = 1;
	Buf b = { 0 };
	t->lastErrorCode = 0;
	if ((n = split(S(varNames), &names)) < 0) return fail(t, 2);
	publishStart(&b, toFormat, arrayName);
	for (int i = 0; i < n && ok; i++) {
		if (!*names[i]) ok = fail(t, 2);
		app(&b, "<Var name=\""); esc(&b, names[i]); app(&b, "\">");
		esc(&b, value(t, names[i]));
		app(&b, "</Var>");
	}
	app(&b, "</Publish>");
	ok = ok && place(t, instanceName, b.s);
	freeList(names, n);
	free(b.s);
	return ok;
}

int TurbinePublishDataSet(Turbine *t, const char *dataSetName, const char *toFormat, const char *arrayName, const char *instanceName)
{
	DataSet *d = findSet(t, dataSetName);
	Buf b = { 0 };
	int ok;
	t->lastErrorCode = 0;
	if (!d) return fail(t, 1);
	publishStart(&b, toFormat, arrayName);
	writeSet(&b, d, NULL);
	app(&b, "</Publish>");
	ok = place(t, instanceName, b.s);
	free(b.s);
	return ok;
}

int TurbineGetFamilyTypeForMediaType(Turbine *t, const char *mediaType)
{
	static const char *families[] = { "flash", "pdf", "mml" };
	t->lastErrorCode = 0;
	if (!*S(mediaType)) return 3;
	for (int i = 0; i < 3; i++) if (!strcasecmp(mediaType, families[i])) return i + 1;
	return fail(t, 1);
}

int TurbineGenerateToFile(Turbine *t, const char *filename, int familyType)
{
	FILE *f;
	t->lastErrorCode = 0;
	if (familyType < 1 || familyType > 3) return fail(t, 3);
	render(t, &t->mem);
	if (!(f = openFile(t, filename, "wb"))) return fail(t, 1);
	fwrite(t->mem.s, 1, t->mem.n, f);
	return fclose(f) == 0 ? 1 : fail(t, 1);
}

void *TurbineGenerateToMemory(Turbine *t, int familyType, int *outSize)
{
	t->lastErrorCode = 0;
	if (familyType < 1 || familyType > 3) return fail(t, 3), NULL;
	render(t, &t->mem);
	*outSize = (int)t->mem.n;
	if (t->cacheRef && familyType == t->cacheFamily) {
		pthread_mutex_lock(&cacheLock);
		int i = 0;
		while (i < ncache && strcmp(cache[i].ref, t->cacheRef)) i++;
		if (i == ncache) {
			cache = grow(cache, ++ncache * sizeof(Cached));
			cache[i] = (Cached){ t->cacheRef, 0, { 0 } };
		}
		else free(t->cacheRef);
		cache[i].expires = t->cacheExpires;
		cache[i].data.n = 0;
		ins(&cache[i].data, 0, t->mem.s, t->mem.n);
		pthread_mutex_unlock(&cacheLock);
		t->cacheRef = NULL;
	}
	return t->mem.s;
}

int TurbineOptimize(Turbine *t, const char *reference, const char *expires, int familyType)
{
	const char *digits = S(expires) + 2;
	t->lastErrorCode = 0;
	if (!*S(reference)) return fail(t, 1);
	if (strncmp(S(expires), "++", 2) || !*digits || digits[strspn(digits, "0123456789")]) return fail(t, 2);
	free(t->cacheRef);
	t->cacheRef = strdup(reference);
	t->cacheExpires = time(NULL) + atol(digits);
	t->cacheFamily = familyType;
	return 1;
}

void *TurbineGetCached(Turbine *t, const char *reference, int *outSize, long long *expires)
{
	void *found = NULL;
	t->lastErrorCode = 0;
	pthread_mutex_lock(&cacheLock);
	for (int i = 0; i < ncache; i++) {
		if (strcmp(cache[i].ref, S(reference)) || cache[i].expires <= time(NULL)) continue;
		t->mem.n = 0;
		ins(&t->mem, 0, cache[i].data.s, cache[i].data.n);
		*outSize = (int)t->mem.n;
		*expires = cache[i].expires;
		found = t->mem.s;
	}
	pthread_mutex_unlock(&cacheLock);
	if (!found) fail(t, 1);
	return found;
}

int TurbineMakeDataSet(Turbine *t, const char *dataSetName, const char *columns)
{
	t->lastErrorCode = 0;
	return makeSet(t, dataSetName, columns) != NULL;
}

int TurbineAddDataSetRow(Turbine *t, const char *dataSetRow)
{
	t->lastErrorCode = 0;
	if (t->lastSet < 0) return fail(t, 1);
	return appendRow(t, &t->sets[t->lastSet], S(dataSetRow));
}

int TurbineAddDataSetValue(Turbine *t, const char *dataSetName, const char *columnName, unsigned rowNumber, const char *v)
{
	DataSet *d = findSet(t, dataSetName);
	t->lastErrorCode = 0;
	if (!d || !*S(columnName) || rowNumber > (unsigned)d->nrows) return fail(t, 1);
	int c = column(d, columnName);
	setCell(d, c < 0 ? addColumn(d, columnName) : c, rowNumber, S(v));
	return 1;
}

int TurbineAddDataSetColumn(Turbine *t, const char *dataSetName, const char *columnName, unsigned startRowNumber, const char *values)
{
	DataSet *d = findSet(t, dataSetName);
	char **v;
	int n;
	t->lastErrorCode = 0;
	if (!d || !*S(columnName) || startRowNumber > (unsigned)d->nrows) return fail(t, 1);
	if ((n = split(S(values), &v)) < 0) return fail(t, 2);
	int c = column(d, columnName);
	if (c < 0) c = addColumn(d, columnName);
	for (int i = 0; i < n; i++) setCell(d, c, startRowNumber + i, v[i]);
	freeList(v, n);
	return 1;
}

int TurbineGetDataSetColumnCount(Turbine *t, const char *dataSetName)
{
	DataSet *d = findSet(t, dataSetName);
	t->lastErrorCode = 0;
	return d ? d->ncols : -1;
}

int TurbineGetDataSetRowCount(Turbine *t, const char *dataSetName)
{
	DataSet *d = findSet(t, dataSetName);
	t->lastErrorCode = 0;
	return d ? d->nrows : -1;
}

uint16_t *TurbineGetDataSetValue(Turbine *t, const char *dataSetName, const char *columnName, unsigned rowNumber)
{
	DataSet *d = findSet(t, dataSetName);
	int c = d ? column(d, S(columnName)) : -1;
	t->lastErrorCode = 0;
	if (c < 0 || rowNumber >= (unsigned)d->nrows) return fail(t, 1), NULL;
	return wide(t, d->rows[rowNumber][c]);
}

int TurbineLoadDataSet(Turbine *t, const char *location, const char *dataSetName, const char *rowTag, const char *columnTags)
{
	char *text;
	int ok;
	t->lastErrorCode = 0;
	if (!(text = slurp(t, location))) return 0;
	ok = xmlSet(t, text, dataSetName, rowTag, columnTags);
	free(text);
	return ok;
}

int TurbineLoadBinaryDataSet(Turbine *t, const char *location, const char *dataSetName)
{
	char *text;
	int ok;
	t->lastErrorCode = 0;
	if (!(text = slurp(t, location))) return 0;
	ok = binarySet(t, text, dataSetName);
	free(text);
	return ok;
}

int TurbineDataSetFromString(Turbine *t, const char *dataSetName, const char *rowTag, const char *columnTags, const char *string)
{
	t->lastErrorCode = 0;
	return xmlSet(t, S(string), dataSetName, rowTag, columnTags);
}

int TurbineBinaryDataSetFromString(Turbine *t, const char *dataSetName, const char *string)
{
	t->lastErrorCode = 0;
	return binarySet(t, S(string), dataSetName);
}

uint16_t *TurbineGetFontList(Turbine *t)
{
	Buf b = { 0 };
	t->lastErrorCode = 0;
	app(&b, ",");
	for (int f = 0; f < t->nframes; f++) {
		for (char *p = t->frames[f].s ? strstr(t->frames[f].s, "<Font ") : NULL; p; p = strstr(p + 1, "<Font ")) {
			char *face = attr(p, "face"), *seen = NULL;
			if (face && asprintf(&seen, ",%s,", face) >= 0 && !strstr(b.s, seen)) { app(&b, face); app(&b, ","); }
			free(face); free(seen);
		}
	}
	b.s[b.n - 1] = 0;
	uint16_t *list = wide(t, b.s + (b.n > 1));
	free(b.s);
	return list;
}

uint16_t *TurbineGetInfo(Turbine *t)
{
	Buf b = { 0 };
	t->lastErrorCode = 0;
	app(&b, "Base directory: "); app(&b, t->base); app(&b, "<br/>\n");
	for (int i = 0; i < t->nvars; i++) {
		if (strncmp(t->names[i], "system.", 7)) continue;
		app(&b, t->names[i]); app(&b, ": "); app(&b, t->values[i]); app(&b, "<br/>\n");
	}
	uint16_t *info = wide(t, b.s);
	free(b.s);
	return info;
}

int TurbineShowFrame(Turbine *t, unsigned numFrames)
{
	t->lastErrorCode = 0;
	if (numFrames < 1) numFrames = 1;
	t->frames = grow(t->frames, (t->nframes + numFrames) * sizeof(Buf));
	memset(t->frames + t->nframes, 0, numFrames * sizeof(Buf));
	t->frame = t->nframes += numFrames;
	return 1;
}

unsigned TurbineGetFrame(Turbine *t) { t->lastErrorCode = 0; return t->frame; }

unsigned TurbineGetFrameCount(Turbine *t) { t->lastErrorCode = 0; return t->nframes; }

int TurbineGotoFrame(Turbine *t, unsigned frame)
{
	t->lastErrorCode = 0;
	if (frame < 1 || frame > (unsigned)t->nframes) return fail(t, 1);
	t->frame = frame;
	return 1;
}

void TurbineReset(Turbine *t)
{
	t->lastErrorCode = 0;
	clearMedia(t);
}

void TurbineSystemReset(Turbine *t)
{
	TurbineReset(t);
	for (int i = 0; i < t->nsets; i++) freeSet(&t->sets[i]);
	freeList(t->names, t->nvars);
	freeList(t->values, t->nvars);
	t->names = t->values = NULL;
	t->nvars = t->nsets = 0;
	t->lastSet = -1;
	free(t->cacheRef);
	t->cacheRef = NULL;
}
