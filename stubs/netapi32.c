/*
 * Stand-in for Windows' Netapi32 Netbios call, built to libNetapi32.so so that NetBiosBridge runs
 * on Linux. It is not NetBIOS: a name is a TCP socket listening on 127.0.0.1, and a NetBIOS caller
 * is a TCP client of that socket. Only the commands the bridge sends are served.
 *
 * Settings: NETBIOS_LANAS, the LANA numbers that NCBENUM lists (comma-separated, default "0");
 * NETBIOS_NAMES_DIR, the folder that the processes share their names through (default "netbios"
 * under TMPDIR or /tmp). A held name is the file NAME.LANA there: it holds the listening port and
 * stays locked (flock) while its holder lives.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#define NCBNAMSZ 16

typedef struct {
	unsigned char ncb_command, ncb_retcode, ncb_lsn, ncb_num;
	unsigned char *ncb_buffer;
	unsigned short ncb_length;
	unsigned char ncb_callname[NCBNAMSZ], ncb_name[NCBNAMSZ];
	unsigned char ncb_rto, ncb_sto;
	void *ncb_post;
	unsigned char ncb_lana_num, ncb_cmd_cplt, ncb_reserve[10];
	void *ncb_event;
} NCB;

enum { NCBLISTEN = 0x11, NCBHANGUP = 0x12, NCBSEND = 0x14, NCBRECV = 0x15, NCBADDNAME = 0x30,
	NCBRESET = 0x32, NCBENUM = 0x37, NCBFINDNAME = 0x78 };
enum { NRC_GOODRET = 0x00, NRC_ILLCMD = 0x03, NRC_CMDTMO = 0x05, NRC_SNUMOUT = 0x08,
	NRC_SCLOSED = 0x0a, NRC_DUPNAME = 0x0d, NRC_NAMERR = 0x17, NRC_SYSTEM = 0x40 };

/* A held name (lsn 0: fd listens, lockfd holds the name's file) or a session (fd is its socket).
 * An entry that a blocked call uses (busy) is closed by that call once reset marked it dead. */
typedef struct entry {
	struct entry *next;
	unsigned char lana, lsn, name[NCBNAMSZ];
	int fd, lockfd, busy, dead;
	char path[512];
} entry;

static entry *entries;
static unsigned char lastLsn;
static pthread_mutex_t mutex = PTHREAD_MUTEX_INITIALIZER;

static void namePath(char *path, unsigned char lana, const unsigned char *name)
{
	const char *dir = getenv("NETBIOS_NAMES_DIR");
	const char *tmp = getenv("TMPDIR");
	char def[256];
	int len = NCBNAMSZ;
	if (dir == NULL) {
		snprintf(def, sizeof def, "%s/netbios", tmp ? tmp : "/tmp");
		dir = def;
	}
	mkdir(dir, 0777);
	while (len > 0 && (name[len - 1] == ' ' || name[len - 1] == 0))
		len--;
	snprintf(path, 512, "%s/%.*s.%d", dir, len, name, lana);
}

/* Called with the mutex held. */
static entry *find(unsigned char lana, unsigned char lsn, const unsigned char *name)
{
	entry *e;
	for (e = entries; e != NULL; e = e->next)
		if (!e->dead && e->lana == lana && e->lsn == lsn && (lsn != 0 || memcmp(e->name, name, NCBNAMSZ) == 0))
			return e;
	return NULL;
}

/* Called with the mutex held. */
static void release(entry *e)
{
	entry **p;
	if (e->busy > 0 || !e->dead)
		return;
	for (p = &entries; *p != e; p = &(*p)->next)
		;
	*p = e->next;
	close(e->fd);
	free(e);
}

/* Takes the entry for a blocking call; NULL when there is none. */
static entry *take(unsigned char lana, unsigned char lsn, const unsigned char *name)
{
	entry *e;
	pthread_mutex_lock(&mutex);
	e = find(lana, lsn, name);
	if (e != NULL)
		e->busy++;
	pthread_mutex_unlock(&mutex);
	return e;
}

static void give(entry *e)
{
	pthread_mutex_lock(&mutex);
	e->busy--;
	release(e);
	pthread_mutex_unlock(&mutex);
}

static void drop(entry *e)
{
	e->dead = 1;
	shutdown(e->fd, SHUT_RDWR);
	if (e->lsn == 0) {
		unlink(e->path);
		close(e->lockfd);
	}
	release(e);
}

static unsigned char enumLanas(NCB *ncb)
{
	const char *lanas = getenv("NETBIOS_LANAS");
	char *end;
	int count = 0;
	if (lanas == NULL)
		lanas = "0";
	while (*lanas != 0 && count < 255 && count + 1 < ncb->ncb_length) {
		ncb->ncb_buffer[++count] = (unsigned char) strtol(lanas, &end, 10);
		lanas = *end == ',' ? end + 1 : end + strlen(end);
	}
	ncb->ncb_buffer[0] = (unsigned char) count;
	return NRC_GOODRET;
}

static unsigned char addName(NCB *ncb)
{
	struct sockaddr_in addr;
	socklen_t len = sizeof addr;
	char port[16];
	entry *e = calloc(1, sizeof *e);
	namePath(e->path, ncb->ncb_lana_num, ncb->ncb_name);
	e->lockfd = open(e->path, O_RDWR | O_CREAT, 0666);
	if (e->lockfd < 0) {
		free(e);
		return NRC_SYSTEM;
	}
	if (flock(e->lockfd, LOCK_EX | LOCK_NB) != 0) {
		close(e->lockfd);
		free(e);
		return NRC_DUPNAME;
	}
	memset(&addr, 0, sizeof addr);
	addr.sin_family = AF_INET;
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	e->fd = socket(AF_INET, SOCK_STREAM, 0);
	if (e->fd < 0 || bind(e->fd, (struct sockaddr *) &addr, len) != 0 || listen(e->fd, 16) != 0
			|| getsockname(e->fd, (struct sockaddr *) &addr, &len) != 0) {
		unlink(e->path);
		close(e->lockfd);
		close(e->fd);
		free(e);
		return NRC_SYSTEM;
	}
	snprintf(port, sizeof port, "%d\n", ntohs(addr.sin_port));
	ftruncate(e->lockfd, 0);
	write(e->lockfd, port, strlen(port));
	e->lana = ncb->ncb_lana_num;
	memcpy(e->name, ncb->ncb_name, NCBNAMSZ);
	pthread_mutex_lock(&mutex);
	e->next = entries;
	entries = e;
	pthread_mutex_unlock(&mutex);
	return NRC_GOODRET;
}

static unsigned char findName(NCB *ncb)
{
	char path[512];
	int fd, held;
	namePath(path, ncb->ncb_lana_num, ncb->ncb_callname);
	fd = open(path, O_RDONLY);
	if (fd < 0)
		return NRC_CMDTMO;
	held = flock(fd, LOCK_SH | LOCK_NB) != 0 && errno == EWOULDBLOCK;
	close(fd);
	return held ? NRC_GOODRET : NRC_CMDTMO;
}

static unsigned char listenName(NCB *ncb)
{
	struct sockaddr_in addr;
	socklen_t len = sizeof addr;
	entry *e = take(ncb->ncb_lana_num, 0, ncb->ncb_name), *s;
	int fd;
	if (e == NULL)
		return NRC_NAMERR;
	fd = accept(e->fd, (struct sockaddr *) &addr, &len);
	give(e);
	if (fd < 0)
		return NRC_NAMERR;
	s = calloc(1, sizeof *s);
	s->fd = fd;
	s->lana = ncb->ncb_lana_num;
	pthread_mutex_lock(&mutex);
	do
		lastLsn = lastLsn == 254 ? 1 : lastLsn + 1;
	while (find(s->lana, lastLsn, NULL) != NULL);
	s->lsn = lastLsn;
	s->next = entries;
	entries = s;
	pthread_mutex_unlock(&mutex);
	ncb->ncb_lsn = s->lsn;
	memset(ncb->ncb_callname, ' ', NCBNAMSZ);
	memcpy(ncb->ncb_callname, inet_ntoa(addr.sin_addr), strlen(inet_ntoa(addr.sin_addr)));
	return NRC_GOODRET;
}

static unsigned char recvSession(NCB *ncb)
{
	entry *e = take(ncb->ncb_lana_num, ncb->ncb_lsn, NULL);
	ssize_t n;
	if (e == NULL)
		return NRC_SNUMOUT;
	n = recv(e->fd, ncb->ncb_buffer, ncb->ncb_length, 0);
	give(e);
	if (n <= 0)
		return NRC_SCLOSED;
	ncb->ncb_length = (unsigned short) n;
	return NRC_GOODRET;
}

static unsigned char sendSession(NCB *ncb)
{
	entry *e = take(ncb->ncb_lana_num, ncb->ncb_lsn, NULL);
	ssize_t n = 0;
	size_t sent = 0;
	if (e == NULL)
		return NRC_SNUMOUT;
	while (sent < ncb->ncb_length && (n = send(e->fd, ncb->ncb_buffer + sent, ncb->ncb_length - sent, MSG_NOSIGNAL)) > 0)
		sent += n;
	give(e);
	return n > 0 || ncb->ncb_length == 0 ? NRC_GOODRET : NRC_SCLOSED;
}

/* Hangs up one session (lsn), or, for NCBRESET (lsn 0), drops all this process holds on the LANA. */
static unsigned char dropAll(unsigned char lana, unsigned char lsn)
{
	entry *e, *next;
	unsigned char ret = lsn == 0 ? NRC_GOODRET : NRC_SNUMOUT;
	pthread_mutex_lock(&mutex);
	for (e = entries; e != NULL; e = next) {
		next = e->next;
		if (!e->dead && e->lana == lana && (lsn == 0 || e->lsn == lsn)) {
			drop(e);
			ret = NRC_GOODRET;
		}
	}
	pthread_mutex_unlock(&mutex);
	return ret;
}

int Netbios(NCB *ncb)
{
	switch (ncb->ncb_command) {
	case NCBENUM: ncb->ncb_retcode = enumLanas(ncb); break;
	case NCBADDNAME: ncb->ncb_retcode = addName(ncb); break;
	case NCBFINDNAME: ncb->ncb_retcode = findName(ncb); break;
	case NCBLISTEN: ncb->ncb_retcode = listenName(ncb); break;
	case NCBRECV: ncb->ncb_retcode = recvSession(ncb); break;
	case NCBSEND: ncb->ncb_retcode = sendSession(ncb); break;
	case NCBHANGUP: ncb->ncb_retcode = dropAll(ncb->ncb_lana_num, ncb->ncb_lsn); break;
	case NCBRESET: ncb->ncb_retcode = dropAll(ncb->ncb_lana_num, 0); break;
	default: ncb->ncb_retcode = NRC_ILLCMD;
	}
	return ncb->ncb_retcode;
}
