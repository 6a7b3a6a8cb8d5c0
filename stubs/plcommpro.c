/* Plain stand-in for the terminal maker's SDK (plcommpro.dll): there is no access-control terminal
 * here. Each call talks TCP to whatever listens at the terminal's address, so a person (socat) or a
 * test (a TcpListener) plays the terminal: it types records as lines and reads what is sent back. */
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    int fd;
    size_t length;
    char pending[4096];
} Terminal;

/* "protocol=TCP,ipaddress=A,port=P,timeout=T,passwd=": a handle, or NULL when nothing accepts within T ms. */
void *Connect(const char *parameters)
{
    char host[256] = "", port[16] = "";
    const char *p;
    int timeout = 2000, fd, rc, error = 0;
    socklen_t errorLength = sizeof error;
    struct addrinfo hints = {0}, *address;
    Terminal *terminal;
    if ((p = strstr(parameters, "ipaddress="))) sscanf(p + 10, "%255[^,]", host);
    if ((p = strstr(parameters, "port="))) sscanf(p + 5, "%15[^,]", port);
    if ((p = strstr(parameters, "timeout="))) timeout = atoi(p + 8);
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &address)) return NULL;
    fd = socket(address->ai_family, SOCK_STREAM, 0);
    fcntl(fd, F_SETFL, O_NONBLOCK);
    rc = connect(fd, address->ai_addr, address->ai_addrlen);
    freeaddrinfo(address);
    if (rc && errno == EINPROGRESS) {
        struct pollfd waiting = {fd, POLLOUT, 0};
        rc = poll(&waiting, 1, timeout) == 1 && !getsockopt(fd, SOL_SOCKET, SO_ERROR, &error, &errorLength) && !error ? 0 : -1;
    }
    if (rc) {
        close(fd);
        return NULL;
    }
    terminal = calloc(1, sizeof *terminal);
    terminal->fd = fd;
    return terminal;
}

/* Never blocks: the next line the peer sent, else an idle record for employee 0 stamped now;
 * negative when the peer closed or the socket failed. */
int GetRTLog(void *handle, char *buffer, int size)
{
    Terminal *terminal = handle;
    char *end;
    size_t length;
    if (!terminal || size <= 0) return -1;
    while (!(end = memchr(terminal->pending, '\n', terminal->length))) {
        ssize_t n = recv(terminal->fd, terminal->pending + terminal->length, sizeof terminal->pending - terminal->length, MSG_DONTWAIT);
        if (n > 0) {
            terminal->length += (size_t)n;
        } else if (n < 0 && (errno == EAGAIN || errno == EWOULDBLOCK)) {
            time_t now = time(NULL);
            strftime(buffer, (size_t)size, "%Y-%m-%d %H:%M:%S,0,0,0,255,0,0", localtime(&now));
            return 1;
        } else {
            return -1;
        }
    }
    length = (size_t)(end - terminal->pending);
    if (length && end[-1] == '\r') length--;
    snprintf(buffer, (size_t)size, "%.*s", (int)length, terminal->pending);
    terminal->length -= (size_t)(end + 1 - terminal->pending);
    memmove(terminal->pending, end + 1, terminal->length);
    return 1;
}

/* Sends the text and a line end to the peer: 0, or negative on failure. */
int SetDeviceParam(void *handle, const char *text)
{
    Terminal *terminal = handle;
    char line[4096];
    int n;
    if (!terminal) return -1;
    n = snprintf(line, sizeof line, "%s\n", text);
    return send(terminal->fd, line, (size_t)n, MSG_NOSIGNAL) == n ? 0 : -1;
}

void Disconnect(void *handle)
{
    Terminal *terminal = handle;
    if (!terminal) return;
    close(terminal->fd);
    free(terminal);
}
