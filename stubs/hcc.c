/* stubs/hcc.c: a stand-in for hcc.dll, the native library that src/hcc.cs binds, which is not to be
   had. It does the real work on HST history files (versions 400 and 401) behind the functions that
   src/hcc.cs declares. Directory.Build.targets compiles it as hcc.dll beside each program. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { OK, E_HANDLE, E_OPEN, E_FORMAT, E_NOHIST, E_INDEX, E_PERIOD, E_PROP, E_CORRUPT, E_NOTRANS, E_WRITE };

static const char *messages[] = { "Success", "Invalid file handle", "Cannot open the file",
	"Not a history file", "No history loaded", "Index out of range", "Invalid period",
	"Invalid rates property", "Corrupt record", "No transaction begun", "Cannot write the file" };

#define HEADER_SIZE 148

#pragma pack(push, 1)
typedef struct { uint32_t time; double open, high, low, close; uint32_t volume, spread; } Rates;
typedef struct {
	int32_t separator;      /* kept with the options; nothing here reads the separator fields */
	uint8_t custom_separator[8], custom_length;
	int32_t fast_parse, halt_corrupt, ignore_corrupt;
} Options;
#pragma pack(pop)

typedef struct hst {
	uint32_t handle;
	struct hst *next;
	char *path, symbol[13];
	int32_t version, period, digits;
	size_t size;            /* of one record: 60 in version 401, 44 in 400 */
	uint32_t count;         /* records in the file */
	unsigned char *raw;     /* the records as the file holds them */
	Options options;
	Rates *pending;         /* in a transaction: the replacements, where `replaced` is set */
	unsigned char *replaced;
	Rates *history;         /* the loaded history, NULL before the first load */
	uint32_t history_count, history_period;
} Hst;

static Hst *open_files;
static uint32_t last_handle;

static Hst *find(uint32_t handle) {
	Hst *f = open_files;
	while (f && f->handle != handle)
		f = f->next;
	return f;
}

/* UTF-16 from .NET to a UTF-8 string, which the caller frees. */
static char *utf8(const uint16_t *s) {
	size_t n = 0;
	while (s[n])
		n++;
	char *out = malloc(n * 3 + 1), *p = out;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
		if (c < 0x80)
			*p++ = c;
		else {
			static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
			int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
			*p++ = lead[extra] | c >> 6 * extra;
			while (extra--)
				*p++ = 0x80 | (c >> 6 * extra & 0x3F);
		}
	}
	*p = 0;
	return out;
}

/* A string to a .NET StringBuilder buffer: UTF-16 with a closing 0. */
static void utf16(uint16_t *out, const char *s) {
	while ((*out++ = (unsigned char)*s++))
		;
}

static Rates record(const Hst *f, uint32_t index) {
	const unsigned char *r = f->raw + index * f->size;
	Rates x;
	if (f->version == 401) {
		int64_t time, volume;
		int32_t spread;
		memcpy(&time, r, 8);
		memcpy(&x.open, r + 8, 32);
		memcpy(&volume, r + 40, 8);
		memcpy(&spread, r + 48, 4);
		x.time = time, x.volume = volume, x.spread = spread;
	} else {
		int32_t time;
		double v[5];            /* open, low, high, close, volume */
		memcpy(&time, r, 4);
		memcpy(v, r + 4, 40);
		x.time = time, x.open = v[0], x.low = v[1], x.high = v[2], x.close = v[3];
		x.volume = v[4], x.spread = 0;
	}
	return x;
}

/* Writes rates over record `index` in the file's own layout; 401 keeps its real_volume. */
static void put_record(Hst *f, uint32_t index, const Rates *x) {
	unsigned char *r = f->raw + index * f->size;
	if (f->version == 401) {
		int64_t time = x->time, volume = x->volume;
		int32_t spread = x->spread;
		memcpy(r, &time, 8);
		memcpy(r + 8, &x->open, 32);
		memcpy(r + 40, &volume, 8);
		memcpy(r + 48, &spread, 4);
	} else {
		int32_t time = x->time;
		double v[5] = { x->open, x->low, x->high, x->close, x->volume };
		memcpy(r, &time, 4);
		memcpy(r + 4, v, 40);
	}
}

/* How many of `total` bars lie from `start` on, at most how_many; a start past the end becomes the end. */
static uint32_t part(uint32_t total, uint32_t *start, uint32_t how_many) {
	if (*start > total)
		*start = total;
	return total - *start < how_many ? total - *start : how_many;
}

/* The file's records grouped into bars of `period` minutes, from bar `start` on, at most how_many. */
static uint32_t build(const Hst *f, uint32_t period, uint32_t start, uint32_t how_many, Rates **bars, uint32_t *n) {
	if (!period || !f->period || period % f->period)
		return E_PERIOD;
	Rates *b = malloc((f->count + 1) * sizeof *b);
	uint64_t span = (uint64_t)period * 60;
	uint32_t made = 0, kept = 0, last_time = 0;
	for (uint32_t i = 0; i < f->count; i++) {
		Rates x = record(f, i);
		if (!f->options.fast_parse && (x.low > x.high || x.open < x.low || x.open > x.high
				|| x.close < x.low || x.close > x.high || (kept && x.time <= last_time))) {
			if (f->options.halt_corrupt) {
				free(b);
				return E_CORRUPT;
			}
			if (f->options.ignore_corrupt)
				continue;
		}
		kept = 1, last_time = x.time;
		uint32_t time = x.time - x.time % span;
		if (made && b[made - 1].time == time) {
			Rates *last = &b[made - 1];
			if (x.high > last->high)
				last->high = x.high;
			if (x.low < last->low)
				last->low = x.low;
			last->close = x.close, last->spread = x.spread, last->volume += x.volume;
		} else {
			b[made] = x;
			b[made++].time = time;
		}
	}
	*n = part(made, &start, how_many);
	memmove(b, b + start, *n * sizeof *b);
	*bars = b;
	return OK;
}

uint32_t HCCGetErrorMessage(uint32_t code, uint16_t language, uint16_t *message) {
	if (code >= sizeof messages / sizeof *messages)
		return E_INDEX;
	utf16(message, messages[code]);
	return OK;
}

uint32_t HCCOpenFile(const uint16_t *path, uint32_t *file) {
	char *name = utf8(path);
	FILE *in = fopen(name, "rb");
	if (!in) {
		free(name);
		return E_OPEN;
	}
	unsigned char head[HEADER_SIZE];
	int32_t version = 0;
	fseek(in, 0, SEEK_END);
	long size = ftell(in);
	rewind(in);
	if (size >= HEADER_SIZE && fread(head, 1, HEADER_SIZE, in) == HEADER_SIZE)
		memcpy(&version, head, 4);
	if (version != 400 && version != 401) {
		fclose(in);
		free(name);
		return E_FORMAT;
	}
	Hst *f = calloc(1, sizeof *f);
	f->path = name;
	f->version = version;
	f->size = version == 401 ? 60 : 44;
	memcpy(f->symbol, head + 68, 12);
	memcpy(&f->period, head + 80, 4);
	memcpy(&f->digits, head + 84, 4);
	f->count = (size - HEADER_SIZE) / f->size;
	f->raw = malloc(f->count * f->size + 1);
	f->count = fread(f->raw, f->size, f->count, in);
	fclose(in);
	f->handle = ++last_handle;
	f->next = open_files;
	open_files = f;
	*file = f->handle;
	return OK;
}

uint32_t HCCCloseFile(uint32_t file) {
	for (Hst **p = &open_files; *p; p = &(*p)->next)
		if ((*p)->handle == file) {
			Hst *f = *p;
			*p = f->next;
			free(f->path);
			free(f->raw);
			free(f->history);
			free(f->pending);
			free(f->replaced);
			free(f);
			return OK;
		}
	return E_HANDLE;
}

uint32_t HCCGetSymbol(uint32_t file, uint16_t *symbol) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	utf16(symbol, f->symbol);
	return OK;
}

uint32_t HCCGetPrecision(uint32_t file, uint32_t *precision) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	*precision = f->digits;
	return OK;
}

uint32_t HCCSetParsingOptions(uint32_t file, Options options) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	f->options = options;
	return OK;
}

uint32_t HCCLoadHistory(uint32_t file, uint32_t period, uint32_t start, uint32_t how_many, uint32_t *load_count) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	Rates *bars;
	uint32_t rc = build(f, period, start, how_many, &bars, load_count);
	if (rc)
		return rc;
	free(f->history);
	f->history = bars;
	f->history_count = *load_count;
	f->history_period = period;
	return OK;
}

static Hst *loaded(uint32_t file, uint32_t *rc) {
	Hst *f = find(file);
	*rc = !f ? E_HANDLE : !f->history ? E_NOHIST : OK;
	return f;
}

uint32_t HCCGetHistoryLength(uint32_t file, uint32_t *length) {
	uint32_t rc;
	Hst *f = loaded(file, &rc);
	if (!rc)
		*length = f->history_count;
	return rc;
}

uint32_t HCCGetHistoryPeriod(uint32_t file, uint32_t *period) {
	uint32_t rc;
	Hst *f = loaded(file, &rc);
	if (!rc)
		*period = f->history_period;
	return rc;
}

uint32_t HCCGetRates(uint32_t file, uint32_t index, Rates *rates) {
	uint32_t rc;
	Hst *f = loaded(file, &rc);
	if (!rc && index >= f->history_count)
		rc = E_INDEX;
	if (!rc)
		*rates = f->history[index];
	return rc;
}

/* prop is an HCC_RATES_PROPERTY: time, open, high, low, close, volume, spread. */
uint32_t HCCGetRatesDouble(uint32_t file, uint32_t index, int32_t prop, double *value) {
	Rates x;
	uint32_t rc = HCCGetRates(file, index, &x);
	if (!rc && (prop < 0 || prop > 6))
		rc = E_PROP;
	if (!rc) {
		double values[] = { x.time, x.open, x.high, x.low, x.close, x.volume, x.spread };
		*value = values[prop];
	}
	return rc;
}

uint32_t HCCGetRatesInteger(uint32_t file, uint32_t index, int32_t prop, uint32_t *value) {
	double v;
	uint32_t rc = HCCGetRatesDouble(file, index, prop, &v);
	if (!rc)
		*value = (uint32_t)v;
	return rc;
}

uint32_t HCCBeginTransaction(uint32_t file) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	free(f->pending);
	free(f->replaced);
	f->pending = malloc((f->count + 1) * sizeof *f->pending);
	f->replaced = calloc(f->count + 1, 1);
	return OK;
}

uint32_t HCCUpdateRates(uint32_t file, uint32_t index, Rates rates) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	if (!f->replaced)
		return E_NOTRANS;
	if (index >= f->count)
		return E_INDEX;
	f->pending[index] = rates;
	f->replaced[index] = 1;
	return OK;
}

uint32_t HCCCommitTransaction(uint32_t file, uint32_t *updated_count) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	if (!f->replaced)
		return E_NOTRANS;
	FILE *out = fopen(f->path, "r+b");
	if (!out)
		return E_WRITE;
	uint32_t updated = 0;
	for (uint32_t i = 0; i < f->count; i++)
		if (f->replaced[i]) {
			put_record(f, i, &f->pending[i]);
			fseek(out, HEADER_SIZE + (long)(i * f->size), SEEK_SET);
			fwrite(f->raw + i * f->size, f->size, 1, out);
			updated++;
		}
	free(f->pending);
	free(f->replaced);
	f->pending = NULL;
	f->replaced = NULL;
	*updated_count = updated;
	return fclose(out) ? E_WRITE : OK;
}

/* One CSV line a bar: symbol, period, date, time, open, high, low, close, volume, spread. */
static uint32_t write_csv(const Hst *f, const Rates *bars, uint32_t n, uint32_t period, const uint16_t *csv_path,
		const uint16_t *sep, const uint16_t *decim, uint32_t *export_count) {
	char *path = utf8(csv_path), *s = utf8(sep), *d = utf8(decim);
	FILE *out = fopen(path, "wb");
	for (uint32_t i = 0; out && i < n; i++) {
		time_t time = bars[i].time;
		struct tm tm;
		char date[32], hours[16];
		gmtime_r(&time, &tm);
		strftime(date, sizeof date, "%Y.%m.%d", &tm);
		strftime(hours, sizeof hours, "%H:%M", &tm);
		fprintf(out, "%s%s%u%s%s%s%s", f->symbol, s, period, s, date, s, hours);
		double prices[] = { bars[i].open, bars[i].high, bars[i].low, bars[i].close };
		for (int k = 0; k < 4; k++) {
			char number[400];
			int length = snprintf(number, sizeof number, "%.*f", f->digits, prices[k]);
			int point = strspn(number, "-0123456789");
			fprintf(out, "%s%.*s%s%s", s, point, number, point < length ? d : "", point < length ? number + point + 1 : "");
		}
		fprintf(out, "%s%u%s%u\n", s, bars[i].volume, s, bars[i].spread);
	}
	uint32_t rc = out && !fclose(out) ? OK : E_WRITE;
	if (!rc)
		*export_count = n;
	free(path);
	free(s);
	free(d);
	return rc;
}

uint32_t HCCExportHistoryCSV(uint32_t file, const uint16_t *csv_path, const uint16_t *sep, const uint16_t *decim,
		uint16_t language, uint32_t start, uint32_t how_many, uint32_t *export_count) {
	uint32_t rc;
	Hst *f = loaded(file, &rc);
	if (rc)
		return rc;
	uint32_t n = part(f->history_count, &start, how_many);
	return write_csv(f, f->history + start, n, f->history_period, csv_path, sep, decim, export_count);
}

uint32_t HCCExportCSV(uint32_t file, const uint16_t *csv_path, const uint16_t *sep, const uint16_t *decim,
		uint16_t language, uint32_t period, uint32_t start, uint32_t how_many, uint32_t *export_count) {
	Hst *f = find(file);
	if (!f)
		return E_HANDLE;
	Rates *bars;
	uint32_t n, rc = build(f, period, start, how_many, &bars, &n);
	if (rc)
		return rc;
	rc = write_csv(f, bars, n, period, csv_path, sep, decim, export_count);
	free(bars);
	return rc;
}

uint32_t HCC2CSV(const uint16_t *hcc_path, const uint16_t *csv_path, const uint16_t *sep, const uint16_t *decim,
		uint16_t language, uint32_t period, uint32_t start, uint32_t how_many, uint32_t *export_count) {
	uint32_t file, rc = HCCOpenFile(hcc_path, &file);
	if (rc)
		return rc;
	rc = HCCExportCSV(file, csv_path, sep, decim, language, period, start, how_many, export_count);
	HCCCloseFile(file);
	return rc;
}
