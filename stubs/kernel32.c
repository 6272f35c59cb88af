/* Stand-in for Windows' kernel32 profile functions WritePrivateProfileStringW and
   GetPrivateProfileSectionW, so that PC-FAX Rx's IniFileOperator runs under Mono.
   Not Windows' code: written from the class's calls. Strings arrive as UTF-16LE.
   A file that starts with FF FE is UTF-16LE, any other is ANSI, here UTF-8; a file
   is written back in the encoding that it had, and a new one is ANSI. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Converts n bytes from one encoding to another; the result ends with two NULs. */
static char *convert(const char *from, const char *to, char *in, size_t n, size_t *length)
{
  size_t left = 2 * n + 4;
  char *out = calloc(left, 1), *end = out;
  iconv_t cd = iconv_open(to, from);
  iconv(cd, &in, &n, &end, &left);
  iconv_close(cd);
  if (length)
    *length = end - out;
  return out;
}

/* A NUL-terminated UTF-16 string as UTF-8. */
static char *utf8(const uint16_t *s)
{
  size_t n = 0;
  while (s[n])
    n++;
  return convert("UTF-16LE", "UTF-8", (char *)s, 2 * n, NULL);
}

/* The file's text as UTF-8, or NULL when it can't be read; *unicode tells its encoding. */
static char *load(const char *name, int *unicode)
{
  FILE *f = fopen(name, "rb");
  if (!f)
    return NULL;
  fseek(f, 0, SEEK_END);
  long n = ftell(f);
  char *bytes = calloc(n + 1, 1), *text = bytes;
  rewind(f);
  n = fread(bytes, 1, n, f);
  fclose(f);
  *unicode = n >= 2 && (unsigned char)bytes[0] == 0xff && (unsigned char)bytes[1] == 0xfe;
  if (*unicode)
  {
    text = convert("UTF-16LE", "UTF-8", bytes + 2, n - 2, NULL);
    free(bytes);
  }
  return text;
}

/* Whether the n characters at name are s, without regard to case. */
static int named(const char *name, size_t n, const char *s)
{
  return n == strlen(s) && strncasecmp(name, s, n) == 0;
}

/* Cuts the next line, without its \r\n or \n, off *rest; NULL when none is left. */
static char *next_line(char **rest)
{
  char *line = *rest;
  if (!line || !*line)
    return NULL;
  char *end = strchr(line, '\n');
  *rest = end ? end + 1 : NULL;
  if (end)
    *end = 0;
  size_t n = strlen(line);
  if (n && line[n - 1] == '\r')
    line[n - 1] = 0;
  return line;
}

/* Tells whether a line starts a section, and whether that section is the one named. */
static int header(const char *line, const char *section, int *in_section)
{
  const char *end = strchr(line, ']');
  if (line[0] != '[' || !end)
    return 0;
  *in_section = named(line + 1, end - line - 1, section);
  return 1;
}

int WritePrivateProfileStringW(const uint16_t *wsection, const uint16_t *wkey, const uint16_t *wvalue, const uint16_t *wname)
{
  char *section = utf8(wsection), *key = utf8(wkey), *value = wvalue ? utf8(wvalue) : NULL, *name = utf8(wname);
  int unicode = 0, in_section = 0, found = 0, done = !value;
  char *text = load(name, &unicode), *rest = text, *line, *out;
  size_t length;
  FILE *m = open_memstream(&out, &length);
  while ((line = next_line(&rest)))
  {
    int was_in = in_section;
    char *eq = strchr(line, '=');
    if (header(line, section, &in_section))
    {
      if (was_in && !done)
      {
        fprintf(m, "%s=%s\r\n", key, value);
        done = 1;
      }
      found |= in_section;
    }
    else if (in_section && eq && named(line, eq - line, key))
    {
      if (value)
        fprintf(m, "%s=%s\r\n", key, value);
      done = 1;
      continue;
    }
    fprintf(m, "%s\r\n", line);
  }
  if (!done && !found)
    fprintf(m, "[%s]\r\n", section);
  if (!done)
    fprintf(m, "%s=%s\r\n", key, value);
  fclose(m);
  FILE *f = fopen(name, "wb");
  if (f && unicode)
  {
    char *wide = convert("UTF-8", "UTF-16LE", out, length, &length);
    free(out);
    out = wide;
    fputs("\xff\xfe", f);
  }
  int ok = f && fwrite(out, 1, length, f) == length;
  ok = f && fclose(f) == 0 && ok;
  free(section), free(key), free(value), free(name), free(text), free(out);
  return ok;
}

uint32_t GetPrivateProfileSectionW(const uint16_t *wsection, uint16_t *buffer, uint32_t size, const uint16_t *wname)
{
  char *section = utf8(wsection), *name = utf8(wname);
  int unicode, in_section = 0;
  char *text = load(name, &unicode), *rest = text, *line;
  uint32_t used = 0;
  while ((line = next_line(&rest)))
  {
    if (header(line, section, &in_section) || !in_section || !strchr(line, '='))
      continue;
    size_t n;
    char *wide = convert("UTF-8", "UTF-16LE", line, strlen(line), &n);
    n /= 2;
    if (used + n + 2 <= size)
    {
      memcpy(buffer + used, wide, 2 * n + 2);
      used += n + 1;
    }
    free(wide);
  }
  buffer[used] = 0;
  free(section), free(name), free(text);
  return used;
}
