/* Stand-in for the game client (plain stand-in), to put at Client/Client.exe; built by the build on
   Linux as bin/.../stubs/Client.exe. Given a host and a port it connects, reads the login server's
   handoff frame (u16 opcode, u16 length; payload u16 n, n bytes of name, u16 port, u16 w, w bytes),
   connects to the name and port that it hands on, sends a line, reads the echo and exits 0. Given
   nothing it waits a few seconds and exits 0. */
#include <netdb.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static int dial(const char *host, const char *port) {
    struct addrinfo hints = {0}, *found; hints.ai_family = AF_INET; hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &found)) return -1;
    int s = socket(AF_INET, SOCK_STREAM, 0);
    if (connect(s, found->ai_addr, found->ai_addrlen)) { close(s); s = -1; }
    freeaddrinfo(found); return s;
}

static int exact(int s, unsigned char *buffer, int length) {
    for (int offset = 0, n; offset < length; offset += n) if ((n = recv(s, buffer + offset, length - offset, 0)) <= 0) return 0;
    return 1;
}

int main(int argc, char **argv) {
    unsigned char header[4], payload[65536], echo[64]; char name[256], port[8]; const char line[] = "HELLO\n";
    if (argc < 3) { sleep(3); return 0; }
    int login = dial(argv[1], argv[2]); if (login < 0) { fprintf(stderr, "LOGIN_CONNECT_FAILED\n"); return 1; }
    if (!exact(login, header, 4)) return 2;
    int length = header[2] | header[3] << 8, n;
    if (!exact(login, payload, length) || length < 6 || (n = payload[0] | payload[1] << 8) + 4 > length - 2 || n >= (int)sizeof name) return 3;
    memcpy(name, payload + 2, n); name[n] = 0;
    snprintf(port, sizeof port, "%d", payload[2 + n] | payload[3 + n] << 8);
    close(login);
    int game = dial(name, port); if (game < 0) { fprintf(stderr, "GAME_CONNECT_FAILED %s:%s\n", name, port); return 4; }
    if (send(game, line, sizeof line - 1, 0) != (ssize_t)(sizeof line - 1) || !exact(game, echo, sizeof line - 1) || memcmp(echo, line, sizeof line - 1)) return 5;
    close(game); printf("GAME_ECHO_OK %s:%s\n", name, port);
    return 0;
}
