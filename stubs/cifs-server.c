/*
 * Stand-in for the velrito core CIFS server that NetBiosBridge relays to; it is not a CIFS server.
 * Usage: cifs-server PORT. Listens on 127.0.0.1:PORT. For each connection it reads the bridge's
 * handshake frame (byte 0 is 10, bytes 2 and 3 the length, high byte first, then the caller's
 * name), answers a 4-byte header whose byte 0 is 0, then sends every data frame back as it came.
 * It prints the caller's name and each frame's length.
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/socket.h>
#include <unistd.h>

static int readAll(int fd, unsigned char *buf, int len)
{
	int got = 0, n;
	while (got < len && (n = read(fd, buf + got, len - got)) > 0)
		got += n;
	return got == len;
}

static int writeAll(int fd, const unsigned char *buf, int len)
{
	int sent = 0, n;
	while (sent < len && (n = write(fd, buf + sent, len - sent)) > 0)
		sent += n;
	return sent == len;
}

static void serve(int fd)
{
	unsigned char header[4], data[65536];
	int len;
	if (!readAll(fd, header, 4) || header[0] != 10 || !readAll(fd, data, len = header[2] << 8 | header[3]))
		return;
	printf("caller: %.*s\n", len, data);
	header[0] = header[1] = header[2] = header[3] = 0;
	if (!writeAll(fd, header, 4))
		return;
	while (readAll(fd, header, 4) && readAll(fd, data, len = header[2] << 8 | header[3])) {
		printf("frame: %d bytes\n", len);
		if (!writeAll(fd, header, 4) || !writeAll(fd, data, len))
			return;
	}
}

int main(int argc, char **argv)
{
	struct sockaddr_in addr = { 0 };
	int server = socket(AF_INET, SOCK_STREAM, 0), fd, on = 1;
	if (argc != 2) {
		fprintf(stderr, "usage: cifs-server PORT\n");
		return 2;
	}
	setvbuf(stdout, NULL, _IOLBF, 0);
	signal(SIGCHLD, SIG_IGN);
	addr.sin_family = AF_INET;
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	addr.sin_port = htons(atoi(argv[1]));
	setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
	if (bind(server, (struct sockaddr *) &addr, sizeof addr) != 0 || listen(server, 16) != 0) {
		perror("cifs-server");
		return 1;
	}
	while ((fd = accept(server, NULL, NULL)) >= 0) {
		if (fork() == 0) {
			close(server);
			serve(fd);
			return 0;
		}
		close(fd);
	}
	return 1;
}
