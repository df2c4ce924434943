/*
 * Stand-in for the native EDFlib (libEDFlib.so) that SharpEDFlib's Interop/EDF.cs calls through
 * DllImport("EDFlib"). It hands every call on to Debian's libedf 1.23 (package libedf1, loaded
 * privately with dlopen, so libedf's own internal calls never land here) and adapts only what
 * differs between 1.23 and the interface the C# side was written for:
 *
 *  - edfopen_file_readonly fills the header in the C# layout (Interop/EDFLib7.cs), which has a
 *    sex[16] field before gender[16]; both are filled from 1.23's gender.
 *  - edf_get_annotation fills the C# annotation layout (Interop/Annotation.cs: duration[20]) and
 *    reports a missing duration as -1 (1.23 reports -10000000).
 *  - edfrewind returns 0 (void in 1.23).
 *  - edf_set_sex, edfwrite_annotation_utf8_hr, edfwrite_annotation_latin1_hr and
 *    edf_set_annot_chan_idx_pos are missing from 1.23: edf_set_sex sets 1.23's gender, the _hr
 *    writers take onset and duration in microseconds (as EDFWriter passes them) and convert them
 *    to 1.23's units of 100 microseconds, and the annotation signal position is applied when the
 *    writer closes the file, by moving the annotation signal(s) in the finished file.
 *  - 1.23 writes only EDF+ and BDF+: a plain EDF or BDF file is opened as EDF+ or BDF+ and, when
 *    the writer closes it, made plain by dropping the annotation signal(s) from the finished file
 *    and blanking the reserved field ("24BIT" for BDF); the patient and recording fields keep
 *    their subfields as free text, without EDF+'s "X" placeholders and "Startdate"; annotation
 *    writes to it are refused.
 *  - 1.23's Latin-1 annotation writer cuts its UTF-8 result to the input's length, so the
 *    Latin-1 writers convert the text to UTF-8 here and hand it to the UTF-8 writer.
 *
 * Everything else is forwarded unchanged. Built by stubs/EDFlib/EDFlib.targets.
 */

#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* 1.23 declares these with the types of its own structs or another return type; they are
   declared here under other names, and defined below in the C# layout. */
#define edfopen_file_readonly edflib123_edfopen_file_readonly
#define edf_get_annotation edflib123_edf_get_annotation
#define edfrewind edflib123_edfrewind
#include <edflib.h>
#undef edfopen_file_readonly
#undef edf_get_annotation
#undef edfrewind

#define EXPORT __attribute__((visibility("default")))

/* Header as SharpEDFlib's Interop.Header lays it out: 1.23's header with sex[16] before gender. */
struct cs_hdr_struct {
  int       handle;
  int       filetype;
  int       edfsignals;
  long long file_duration;
  int       startdate_day;
  int       startdate_month;
  int       startdate_year;
  long long starttime_subsecond;
  int       starttime_second;
  int       starttime_minute;
  int       starttime_hour;
  char      patient[81];
  char      recording[81];
  char      patientcode[81];
  char      sex[16];
  char      gender[16];
  char      birthdate[16];
  int       birthdate_day;
  int       birthdate_month;
  int       birthdate_year;
  char      patient_name[81];
  char      patient_additional[81];
  char      admincode[81];
  char      technician[81];
  char      equipment[81];
  char      recording_additional[81];
  long long datarecord_duration;
  long long datarecords_in_file;
  long long annotations_in_file;
  struct edf_param_struct signalparam[EDFLIB_MAXSIGNALS];
};

/* Annotation as SharpEDFlib's Interop.Annotation lays it out. */
struct cs_annotation_struct {
  long long onset;
  long long duration_l;
  char duration[20];
  char annotation[EDFLIB_MAX_ANNOTATION_LEN + 1];
};

_Static_assert(sizeof(struct cs_hdr_struct) == sizeof(struct edf_hdr_struct) + 16, "C# header layout");
_Static_assert(sizeof(struct cs_annotation_struct) == 552, "C# annotation layout");

/* ---- the private handle on libedf ---- */

static void *libedf;

static void *real(const char *name)
{
  void *sym;

  if (libedf == NULL) {
    libedf = dlopen("libedf.so.1", RTLD_NOW | RTLD_LOCAL
#ifdef RTLD_DEEPBIND
                    | RTLD_DEEPBIND
#endif
                    );
    if (libedf == NULL) {
      fprintf(stderr, "libEDFlib: cannot load libedf.so.1 (install libedf1): %s\n", dlerror());
      abort();
    }
  }
  sym = dlsym(libedf, name);
  if (sym == NULL) {
    fprintf(stderr, "libEDFlib: libedf.so.1 has no %s\n", name);
    abort();
  }
  return sym;
}

/* Looks up the function `name` of libedf once, as `fn`, with the type 1.23 declares. */
#define REAL(name, decl) static __typeof__(decl) *fn; if (fn == NULL) fn = (__typeof__(decl) *)real(name)

/* ---- files open for writing: their path and the chosen annotation signal position ---- */

#define EDF_ANNOT_IDX_POS_END    0
#define EDF_ANNOT_IDX_POS_MIDDLE 1
#define EDF_ANNOT_IDX_POS_START  2

struct writer {
  int handle;
  int annot_pos;
  int plain;
  char *path;
};

#define MAX_WRITERS 256

static struct writer writers[MAX_WRITERS];

static struct writer *find_writer(int handle)
{
  for (int i = 0; i < MAX_WRITERS; i++) {
    if (writers[i].path != NULL && writers[i].handle == handle) return &writers[i];
  }
  return NULL;
}

static int add_writer(int handle, const char *path, int plain)
{
  if (handle < 0) return handle;
  for (int i = 0; i < MAX_WRITERS; i++) {
    if (writers[i].path == NULL) {
      writers[i].path = strdup(path);
      writers[i].handle = handle;
      writers[i].annot_pos = EDF_ANNOT_IDX_POS_END;
      writers[i].plain = plain;
      break;
    }
  }
  return handle;
}

static long field_number(const unsigned char *p, int len)
{
  char text[17];

  memcpy(text, p, len);
  text[len] = 0;
  return strtol(text, NULL, 10);
}

/* An EDF+ identification field (80 characters) as plain EDF free text: its subfields without
   the "X" placeholders and without the first skip subfields, one space apart. */
static void plain_identification(unsigned char *dst, const unsigned char *src, int skip)
{
  char field[81], *save, *word;
  int n = 0;

  memcpy(field, src, 80);
  field[80] = 0;
  memset(dst, ' ', 80);
  for (word = strtok_r(field, " ", &save); word != NULL; word = strtok_r(NULL, " ", &save)) {
    if (skip > 0) { skip--; continue; }
    if (strcmp(word, "X") == 0) continue;
    if (n > 0) dst[n++] = ' ';
    memcpy(dst + n, word, strlen(word));
    n += strlen(word);
  }
}

/* 1.23 writes the annotation signals after the data signals. This moves them to the start or
   into the middle of the signal list, in the header and in every data record; for a plain EDF or
   BDF file it drops them instead and makes the EDF+/BDF+ header a plain one. */
static int move_annotation_signals(const char *path, int pos, int plain)
{
  static const int widths[] = { 16, 80, 8, 8, 8, 8, 8, 80, 8, 32 };
  FILE *f;
  long size, ns, nout, hdrsize, recsize = 0, records;
  unsigned char *in = NULL, *out = NULL, *dst;
  int *order = NULL, *samples = NULL, bps, ndata = 0, n = 0, result = -1;

  f = fopen(path, "r+b");
  if (f == NULL) return -1;
  if (fseek(f, 0, SEEK_END) != 0 || (size = ftell(f)) < 256 || fseek(f, 0, SEEK_SET) != 0) goto done;
  in = malloc(size);
  out = malloc(size);
  if (in == NULL || out == NULL || fread(in, 1, size, f) != (size_t)size) goto done;

  ns = field_number(in + 252, 4);
  hdrsize = 256 * (ns + 1);
  if (ns < 1 || hdrsize > size) goto done;
  bps = in[0] == 0xff ? 3 : 2;
  order = malloc(ns * sizeof(int));
  samples = malloc(ns * sizeof(int));
  if (order == NULL || samples == NULL) goto done;

  /* data signals first, in their order, then the annotation signals */
  for (int pass = 0; pass < 2; pass++) {
    for (int i = 0; i < ns; i++) {
      const unsigned char *label = in + 256 + 16 * i;
      int annot = memcmp(label + 1, "DF Annotations", 14) == 0 && (label[0] == 'E' || label[0] == 'B');
      if (annot == pass) order[n++] = i;
    }
    if (pass == 0) ndata = n;
  }
  if (ndata < ns && !plain) {
    /* rotate the annotation signals to index 0 (start) or ndata / 2 (middle) */
    int at = pos == EDF_ANNOT_IDX_POS_START ? 0 : ndata / 2;
    int *rotated = malloc(ns * sizeof(int)), k = 0;
    if (rotated == NULL) goto done;
    for (int i = 0; i < at; i++) rotated[k++] = order[i];
    for (int i = ndata; i < ns; i++) rotated[k++] = order[i];
    for (int i = at; i < ndata; i++) rotated[k++] = order[i];
    memcpy(order, rotated, ns * sizeof(int));
    free(rotated);
  }

  nout = plain ? ndata : ns;
  memcpy(out, in, 256);
  if (plain) {
    char text[16];
    plain_identification(out + 8, in + 8, 0);
    plain_identification(out + 88, in + 88, 2); /* without "Startdate dd-MMM-yyyy" */
    memset(out + 192, ' ', 44);
    if (in[0] == 0xff) memcpy(out + 192, "24BIT", 5);
    snprintf(text, sizeof(text), "%-8ld", 256 * (nout + 1));
    memcpy(out + 184, text, 8);
    snprintf(text, sizeof(text), "%-4ld", nout);
    memcpy(out + 252, text, 4);
  }
  for (int i = 0; i < ns; i++) samples[i] = (int)field_number(in + 256 + 216 * ns + 8 * i, 8);
  for (int fld = 0, off = 256, at = 256; fld < 10; off += widths[fld] * ns, at += widths[fld] * nout, fld++) {
    for (int j = 0; j < nout; j++) memcpy(out + at + widths[fld] * j, in + off + widths[fld] * order[j], widths[fld]);
  }
  for (int i = 0; i < ns; i++) recsize += (long)samples[i] * bps;
  if (recsize <= 0) goto done;
  records = (size - hdrsize) / recsize;
  memcpy(out + hdrsize, in + hdrsize, size - hdrsize);
  dst = out + 256 * (nout + 1);
  for (long r = 0; r < records; r++) {
    for (int j = 0; j < nout; j++) {
      long src = 0;
      for (int i = 0; i < order[j]; i++) src += (long)samples[i] * bps;
      memcpy(dst, in + hdrsize + r * recsize + src, (size_t)samples[order[j]] * bps);
      dst += (long)samples[order[j]] * bps;
    }
  }
  if (plain) size = dst - out;
  if (fseek(f, 0, SEEK_SET) == 0 && fwrite(out, 1, size, f) == (size_t)size && fflush(f) == 0 &&
      ftruncate(fileno(f), size) == 0) result = 0;

done:
  if (fclose(f) != 0) result = -1;
  free(in);
  free(out);
  free(order);
  free(samples);
  return result;
}

/* ---- read ---- */

EXPORT int edfopen_file_readonly(const char *path, struct cs_hdr_struct *hdr, int read_annotations)
{
  REAL("edfopen_file_readonly", edflib123_edfopen_file_readonly);
  struct edf_hdr_struct *h = calloc(1, sizeof(*h));
  int result;

  if (h == NULL) {
    hdr->filetype = EDFLIB_MALLOC_ERROR;
    return -1;
  }
  result = fn(path, h, read_annotations);

  memset(hdr, 0, sizeof(*hdr));
  hdr->handle = h->handle;
  hdr->filetype = h->filetype;
  hdr->edfsignals = h->edfsignals;
  hdr->file_duration = h->file_duration;
  hdr->startdate_day = h->startdate_day;
  hdr->startdate_month = h->startdate_month;
  hdr->startdate_year = h->startdate_year;
  hdr->starttime_subsecond = h->starttime_subsecond;
  hdr->starttime_second = h->starttime_second;
  hdr->starttime_minute = h->starttime_minute;
  hdr->starttime_hour = h->starttime_hour;
  memcpy(hdr->patient, h->patient, sizeof(hdr->patient));
  memcpy(hdr->recording, h->recording, sizeof(hdr->recording));
  memcpy(hdr->patientcode, h->patientcode, sizeof(hdr->patientcode));
  memcpy(hdr->sex, h->gender, sizeof(hdr->sex));
  memcpy(hdr->gender, h->gender, sizeof(hdr->gender));
  memcpy(hdr->birthdate, h->birthdate, sizeof(hdr->birthdate));
  hdr->birthdate_day = h->birthdate_day;
  hdr->birthdate_month = h->birthdate_month;
  hdr->birthdate_year = h->birthdate_year;
  memcpy(hdr->patient_name, h->patient_name, sizeof(hdr->patient_name));
  memcpy(hdr->patient_additional, h->patient_additional, sizeof(hdr->patient_additional));
  memcpy(hdr->admincode, h->admincode, sizeof(hdr->admincode));
  memcpy(hdr->technician, h->technician, sizeof(hdr->technician));
  memcpy(hdr->equipment, h->equipment, sizeof(hdr->equipment));
  memcpy(hdr->recording_additional, h->recording_additional, sizeof(hdr->recording_additional));
  hdr->datarecord_duration = h->datarecord_duration;
  hdr->datarecords_in_file = h->datarecords_in_file;
  hdr->annotations_in_file = h->annotations_in_file;
  memcpy(hdr->signalparam, h->signalparam, sizeof(hdr->signalparam));
  free(h);
  return result;
}

EXPORT int edf_get_annotation(int handle, int n, struct cs_annotation_struct *annot)
{
  REAL("edf_get_annotation", edflib123_edf_get_annotation);
  struct edf_annotation_struct a;
  int result;

  memset(&a, 0, sizeof(a));
  result = fn(handle, n, &a);
  memset(annot, 0, sizeof(*annot));
  annot->onset = a.onset;
  annot->duration_l = a.duration_l == -EDFLIB_TIME_DIMENSION ? -1 : a.duration_l;
  memcpy(annot->duration, a.duration, strnlen(a.duration, sizeof(a.duration) - 1));
  memcpy(annot->annotation, a.annotation, strnlen(a.annotation, sizeof(a.annotation) - 1));
  return result;
}

EXPORT int edfrewind(int handle, int edfsignal)
{
  REAL("edfrewind", edflib123_edfrewind);
  fn(handle, edfsignal);
  return 0;
}

EXPORT int edfread_physical_samples(int handle, int edfsignal, int n, double *buf)
{
  REAL("edfread_physical_samples", edfread_physical_samples);
  return fn(handle, edfsignal, n, buf);
}

EXPORT int edfread_digital_samples(int handle, int edfsignal, int n, int *buf)
{
  REAL("edfread_digital_samples", edfread_digital_samples);
  return fn(handle, edfsignal, n, buf);
}

EXPORT long long edfseek(int handle, int edfsignal, long long offset, int whence)
{
  REAL("edfseek", edfseek);
  return fn(handle, edfsignal, offset, whence);
}

EXPORT long long edftell(int handle, int edfsignal)
{
  REAL("edftell", edftell);
  return fn(handle, edfsignal);
}

/* ---- read and write ---- */

EXPORT int edfclose_file(int handle)
{
  REAL("edfclose_file", edfclose_file);
  struct writer *w = find_writer(handle);
  int result = fn(handle);

  if (w != NULL) {
    if (result == 0 && (w->plain || w->annot_pos != EDF_ANNOT_IDX_POS_END)) result = move_annotation_signals(w->path, w->annot_pos, w->plain);
    free(w->path);
    w->path = NULL;
  }
  return result;
}

EXPORT int edflib_version(void)
{
  REAL("edflib_version", edflib_version);
  return fn();
}

EXPORT int edflib_is_file_used(const char *path)
{
  REAL("edflib_is_file_used", edflib_is_file_used);
  return fn(path);
}

EXPORT int edflib_get_number_of_open_files(void)
{
  REAL("edflib_get_number_of_open_files", edflib_get_number_of_open_files);
  return fn();
}

EXPORT int edflib_get_handle(int file_number)
{
  REAL("edflib_get_handle", edflib_get_handle);
  return fn(file_number);
}

/* ---- write ---- */

EXPORT int edfopen_file_writeonly(const char *path, int filetype, int number_of_signals)
{
  REAL("edfopen_file_writeonly", edfopen_file_writeonly);
  int plain = filetype == EDFLIB_FILETYPE_EDF || filetype == EDFLIB_FILETYPE_BDF;
  return add_writer(fn(path, filetype + plain, number_of_signals), path, plain);
}

EXPORT int edfopen_file_writeonly_with_params(const char *path, int filetype, int number_of_signals,
                                              int samplefrequency, double phys_max_min, const char *phys_dim)
{
  REAL("edfopen_file_writeonly_with_params", edfopen_file_writeonly_with_params);
  int plain = filetype == EDFLIB_FILETYPE_EDF || filetype == EDFLIB_FILETYPE_BDF;
  return add_writer(fn(path, filetype + plain, number_of_signals, samplefrequency, phys_max_min, phys_dim), path, plain);
}

EXPORT int edf_set_annot_chan_idx_pos(int handle, int pos)
{
  struct writer *w = find_writer(handle);

  if (w == NULL || pos < EDF_ANNOT_IDX_POS_END || pos > EDF_ANNOT_IDX_POS_START) return -1;
  w->annot_pos = pos;
  return 0;
}

EXPORT int edf_set_sex(int handle, int sex)
{
  REAL("edf_set_gender", edf_set_gender);
  return fn(handle, sex);
}

EXPORT int edf_set_gender(int handle, int gender)
{
  REAL("edf_set_gender", edf_set_gender);
  return fn(handle, gender);
}

/* Latin-1 text as UTF-8, in memory the caller frees; NULL if out of memory */
static char *latin1_to_utf8(const char *latin1)
{
  char *utf8 = malloc(2 * strlen(latin1) + 1), *p = utf8;

  if (utf8 == NULL) return NULL;
  for (const unsigned char *c = (const unsigned char *)latin1; *c; c++) {
    if (*c < 0x80) *p++ = *c;
    else { *p++ = 0xc0 | *c >> 6; *p++ = 0x80 | (*c & 0x3f); }
  }
  *p = 0;
  return utf8;
}

/* onset and duration in microseconds; 1.23 takes units of 100 microseconds, and -1 for no duration */
EXPORT int edfwrite_annotation_utf8_hr(int handle, long long onset, long long duration, const char *description)
{
  return edfwrite_annotation_utf8(handle, onset / 100, duration < 0 ? -1 : duration / 100, description);
}

EXPORT int edfwrite_annotation_latin1_hr(int handle, long long onset, long long duration, const char *description)
{
  return edfwrite_annotation_latin1(handle, onset / 100, duration < 0 ? -1 : duration / 100, description);
}

EXPORT int edfwrite_annotation_utf8(int handle, long long onset, long long duration, const char *description)
{
  REAL("edfwrite_annotation_utf8", edfwrite_annotation_utf8);
  struct writer *w = find_writer(handle);

  if (w != NULL && w->plain) return -1;
  return fn(handle, onset, duration, description);
}

EXPORT int edfwrite_annotation_latin1(int handle, long long onset, long long duration, const char *description)
{
  char *utf8 = latin1_to_utf8(description);
  int result = utf8 == NULL ? -1 : edfwrite_annotation_utf8(handle, onset, duration, utf8);

  free(utf8);
  return result;
}

EXPORT int edf_set_samplefrequency(int handle, int edfsignal, int samplefrequency)
{
  REAL("edf_set_samplefrequency", edf_set_samplefrequency);
  return fn(handle, edfsignal, samplefrequency);
}

EXPORT int edf_set_physical_maximum(int handle, int edfsignal, double phys_max)
{
  REAL("edf_set_physical_maximum", edf_set_physical_maximum);
  return fn(handle, edfsignal, phys_max);
}

EXPORT int edf_set_physical_minimum(int handle, int edfsignal, double phys_min)
{
  REAL("edf_set_physical_minimum", edf_set_physical_minimum);
  return fn(handle, edfsignal, phys_min);
}

EXPORT int edf_set_digital_maximum(int handle, int edfsignal, int dig_max)
{
  REAL("edf_set_digital_maximum", edf_set_digital_maximum);
  return fn(handle, edfsignal, dig_max);
}

EXPORT int edf_set_digital_minimum(int handle, int edfsignal, int dig_min)
{
  REAL("edf_set_digital_minimum", edf_set_digital_minimum);
  return fn(handle, edfsignal, dig_min);
}

EXPORT int edf_set_label(int handle, int edfsignal, const char *label)
{
  REAL("edf_set_label", edf_set_label);
  return fn(handle, edfsignal, label);
}

EXPORT int edf_set_prefilter(int handle, int edfsignal, const char *prefilter)
{
  REAL("edf_set_prefilter", edf_set_prefilter);
  return fn(handle, edfsignal, prefilter);
}

EXPORT int edf_set_transducer(int handle, int edfsignal, const char *transducer)
{
  REAL("edf_set_transducer", edf_set_transducer);
  return fn(handle, edfsignal, transducer);
}

EXPORT int edf_set_physical_dimension(int handle, int edfsignal, const char *phys_dim)
{
  REAL("edf_set_physical_dimension", edf_set_physical_dimension);
  return fn(handle, edfsignal, phys_dim);
}

EXPORT int edf_set_startdatetime(int handle, int startdate_year, int startdate_month, int startdate_day,
                                 int starttime_hour, int starttime_minute, int starttime_second)
{
  REAL("edf_set_startdatetime", edf_set_startdatetime);
  return fn(handle, startdate_year, startdate_month, startdate_day, starttime_hour, starttime_minute, starttime_second);
}

EXPORT int edf_set_patientname(int handle, const char *patientname)
{
  REAL("edf_set_patientname", edf_set_patientname);
  return fn(handle, patientname);
}

EXPORT int edf_set_patientcode(int handle, const char *patientcode)
{
  REAL("edf_set_patientcode", edf_set_patientcode);
  return fn(handle, patientcode);
}

EXPORT int edf_set_birthdate(int handle, int birthdate_year, int birthdate_month, int birthdate_day)
{
  REAL("edf_set_birthdate", edf_set_birthdate);
  return fn(handle, birthdate_year, birthdate_month, birthdate_day);
}

EXPORT int edf_set_patient_additional(int handle, const char *patient_additional)
{
  REAL("edf_set_patient_additional", edf_set_patient_additional);
  return fn(handle, patient_additional);
}

EXPORT int edf_set_admincode(int handle, const char *admincode)
{
  REAL("edf_set_admincode", edf_set_admincode);
  return fn(handle, admincode);
}

EXPORT int edf_set_technician(int handle, const char *technician)
{
  REAL("edf_set_technician", edf_set_technician);
  return fn(handle, technician);
}

EXPORT int edf_set_equipment(int handle, const char *equipment)
{
  REAL("edf_set_equipment", edf_set_equipment);
  return fn(handle, equipment);
}

EXPORT int edf_set_recording_additional(int handle, const char *recording_additional)
{
  REAL("edf_set_recording_additional", edf_set_recording_additional);
  return fn(handle, recording_additional);
}

EXPORT int edfwrite_physical_samples(int handle, double *buf)
{
  REAL("edfwrite_physical_samples", edfwrite_physical_samples);
  return fn(handle, buf);
}

EXPORT int edf_blockwrite_physical_samples(int handle, double *buf)
{
  REAL("edf_blockwrite_physical_samples", edf_blockwrite_physical_samples);
  return fn(handle, buf);
}

EXPORT int edfwrite_digital_short_samples(int handle, short *buf)
{
  REAL("edfwrite_digital_short_samples", edfwrite_digital_short_samples);
  return fn(handle, buf);
}

EXPORT int edfwrite_digital_samples(int handle, int *buf)
{
  REAL("edfwrite_digital_samples", edfwrite_digital_samples);
  return fn(handle, buf);
}

EXPORT int edf_blockwrite_digital_3byte_samples(int handle, void *buf)
{
  REAL("edf_blockwrite_digital_3byte_samples", edf_blockwrite_digital_3byte_samples);
  return fn(handle, buf);
}

EXPORT int edf_blockwrite_digital_short_samples(int handle, short *buf)
{
  REAL("edf_blockwrite_digital_short_samples", edf_blockwrite_digital_short_samples);
  return fn(handle, buf);
}

EXPORT int edf_blockwrite_digital_samples(int handle, int *buf)
{
  REAL("edf_blockwrite_digital_samples", edf_blockwrite_digital_samples);
  return fn(handle, buf);
}

EXPORT int edf_set_datarecord_duration(int handle, int duration)
{
  REAL("edf_set_datarecord_duration", edf_set_datarecord_duration);
  return fn(handle, duration);
}

EXPORT int edf_set_micro_datarecord_duration(int handle, int duration)
{
  REAL("edf_set_micro_datarecord_duration", edf_set_micro_datarecord_duration);
  return fn(handle, duration);
}

EXPORT int edf_set_number_of_annotation_signals(int handle, int annot_signals)
{
  REAL("edf_set_number_of_annotation_signals", edf_set_number_of_annotation_signals);
  return fn(handle, annot_signals);
}

EXPORT int edf_set_subsecond_starttime(int handle, int subsecond)
{
  REAL("edf_set_subsecond_starttime", edf_set_subsecond_starttime);
  return fn(handle, subsecond);
}
