/* Stand-in for VanMail.dll, the native mail library that FeedBackToCBS calls through DllImport.
 * Only the six exports it declares; strings arrive as BSTR (NUL-terminated UTF-16). The SMTP work
 * is done by libcurl. Build: gcc -shared -fPIC -o stubs/libVanMail.so stubs/VanMail.c -lcurl */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <curl/curl.h>

static char *url, *user, *password, *from, *to, *subject, *content;
static char **affixes;
static int affixCount;

/* UTF-16 BSTR to a new UTF-8 string. */
static char *Utf8(const unsigned short *s)
{
    size_t n = 0, o = 0;
    while (s && s[n])
    {
        n++;
    }
    char *r = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++)
    {
        unsigned long c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            r[o++] = (char)c;
        }
        else if (c < 0x800)
        {
            r[o++] = (char)(0xC0 | c >> 6);
            r[o++] = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            r[o++] = (char)(0xE0 | c >> 12);
            r[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            r[o++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            r[o++] = (char)(0xF0 | c >> 18);
            r[o++] = (char)(0x80 | (c >> 12 & 0x3F));
            r[o++] = (char)(0x80 | (c >> 6 & 0x3F));
            r[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    r[o] = 0;
    return r;
}

static void Keep(char **field, const unsigned short *value)
{
    free(*field);
    *field = Utf8(value);
}

static CURL *Open(void)
{
    CURL *curl = curl_easy_init();
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_USERNAME, user);
    curl_easy_setopt(curl, CURLOPT_PASSWORD, password);
    return curl;
}

int Login(const unsigned short *mailServer, const unsigned short *userName, const unsigned short *pass, int nPort)
{
    char *host = Utf8(mailServer);
    free(url);
    url = malloc(strlen(host) + 32);
    sprintf(url, "smtp://%s:%d", host, nPort);
    free(host);
    Keep(&user, userName);
    Keep(&password, pass);

    CURL *curl = Open();
    curl_easy_setopt(curl, CURLOPT_CONNECT_ONLY, 1L);
    CURLcode rc = curl_easy_perform(curl);
    curl_easy_cleanup(curl);
    return rc == CURLE_OK ? 0 : -1;
}

void SetAddress(const unsigned short *userMail, const unsigned short *cbsMail)
{
    Keep(&from, userMail);
    Keep(&to, cbsMail);
}

void RemoveAllAffix(void)
{
    for (int i = 0; i < affixCount; i++)
    {
        free(affixes[i]);
    }
    affixCount = 0;
}

int AddAffixPath(const unsigned short *affixPath)
{
    char *path = Utf8(affixPath);
    if (access(path, R_OK) != 0)
    {
        free(path);
        return 0;
    }
    affixes = realloc(affixes, sizeof(char *) * (affixCount + 1));
    affixes[affixCount++] = path;
    return 1;
}

void SetMail(const unsigned short *mailSubject, const unsigned short *mailContent)
{
    Keep(&subject, mailSubject);
    Keep(&content, mailContent);
}

static struct curl_slist *Header(struct curl_slist *list, const char *name, const char *value)
{
    char *line = malloc(strlen(name) + strlen(value) + 3);
    sprintf(line, "%s: %s", name, value);
    list = curl_slist_append(list, line);
    free(line);
    return list;
}

int Send(void)
{
    if (!url || !from || !to || !subject)
    {
        return -1;
    }
    CURL *curl = Open();
    char *mailFrom = malloc(strlen(from) + 3), *rcptTo = malloc(strlen(to) + 3);
    sprintf(mailFrom, "<%s>", from);
    sprintf(rcptTo, "<%s>", to);
    struct curl_slist *rcpt = curl_slist_append(NULL, rcptTo);
    struct curl_slist *headers = Header(Header(Header(NULL, "From", from), "To", to), "Subject", subject);

    curl_mime *mime = curl_mime_init(curl);
    curl_mimepart *part = curl_mime_addpart(mime);
    curl_mime_data(part, content ? content : "", CURL_ZERO_TERMINATED);
    curl_mime_type(part, "text/plain; charset=utf-8");
    curl_mime_encoder(part, "quoted-printable");
    for (int i = 0; i < affixCount; i++)
    {
        part = curl_mime_addpart(mime);
        curl_mime_filedata(part, affixes[i]);
        curl_mime_encoder(part, "base64");
    }

    curl_easy_setopt(curl, CURLOPT_MAIL_FROM, mailFrom);
    curl_easy_setopt(curl, CURLOPT_MAIL_RCPT, rcpt);
    curl_easy_setopt(curl, CURLOPT_HTTPHEADER, headers);
    curl_easy_setopt(curl, CURLOPT_MIMEPOST, mime);
    CURLcode rc = curl_easy_perform(curl);

    curl_easy_cleanup(curl);
    curl_mime_free(mime);
    curl_slist_free_all(headers);
    curl_slist_free_all(rcpt);
    free(mailFrom);
    free(rcptTo);
    return rc == CURLE_OK ? 0 : -1;
}
