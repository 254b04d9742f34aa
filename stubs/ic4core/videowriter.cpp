// Stand-in for the native camera core library (libic4core): the video writer. It does not encode
// itself; it pipes raw frames into Debian's `ffmpeg` (libx264 / libx265) which writes the MP4.
// Its property map holds only "Bitrate"; there is no other encoder setting.
#include <cerrno>
#include <charconv>
#include <csignal>
#include <cstring>
#include <fcntl.h>
#include <spawn.h>
#include <sys/wait.h>
#include <unistd.h>

#include "core.h"  // last: everything after it is hidden unless exported with API

struct WriterModel : Model {
    bool file_open = false;  // Bitrate is handed to the encoder when a file begins
    WriterModel() {
        f.emplace_back();
        Feature& b = f.back();
        b.name = "Bitrate", b.type = T_INTEGER, b.unit = "kbit/s", b.inc_mode = INC_INCREMENT;
        b.imin = 100, b.imax = 100000, b.iinc = 1, b.i = 5000;
    }
    bool locked(int) override { return file_open; }
};

struct IC4_VIDEO_WRITER {
    std::atomic<int> refs{1};
    int type;
    std::shared_ptr<WriterModel> props = std::make_shared<WriterModel>();
    std::mutex m;
    pid_t pid = -1;
    int fd = -1;  // ffmpeg's stdin
    IC4_IMAGE_TYPE t{};
    std::vector<uint8_t> frame;
};

// Writes everything; a dead reader gives EPIPE instead of a process-killing SIGPIPE.
static bool write_all(int fd, const uint8_t* p, size_t n) {
    sigset_t pipe_set, old;
    sigemptyset(&pipe_set);
    sigaddset(&pipe_set, SIGPIPE);
    pthread_sigmask(SIG_BLOCK, &pipe_set, &old);
    bool ok = true;
    while (n > 0) {
        ssize_t w = write(fd, p, n);
        if (w < 0 && errno == EINTR) continue;
        if (w <= 0) { ok = false; break; }
        p += w, n -= (size_t)w;
    }
    if (!ok) {  // discard the SIGPIPE raised for this thread before unblocking
        timespec zero{0, 0};
        while (sigtimedwait(&pipe_set, nullptr, &zero) > 0) {}
    }
    pthread_sigmask(SIG_SETMASK, &old, nullptr);
    return ok;
}

static bool finish(IC4_VIDEO_WRITER* w) {  // w->m held
    if (w->fd < 0) return fail(E_INVALID_PARAM, "no file is open");
    close(w->fd);
    int status = 0;
    while (waitpid(w->pid, &status, 0) < 0 && errno == EINTR) {}
    w->fd = w->pid = -1;
    {
        std::lock_guard<std::mutex> l(w->props->m);
        w->props->file_open = false;
    }
    if (!WIFEXITED(status) || WEXITSTATUS(status) != 0) return fail(E_FILE_WRITE, "the encoder (ffmpeg) failed");
    return true;
}

API bool ic4_videowriter_create(int type, IC4_VIDEO_WRITER** writer) {
    NEED(writer && (type == 0 || type == 1), false);
    *writer = new IC4_VIDEO_WRITER;
    (*writer)->type = type;
    set_ok();
    return true;
}

API void ic4_videowriter_unref(IC4_VIDEO_WRITER* w) {
    GUARD();
    set_ok();
    if (!w || w->refs.fetch_sub(1) != 1) return;
    {
        std::lock_guard<std::mutex> l(w->m);
        if (w->fd >= 0) finish(w);
    }
    delete w;
}

API bool ic4_videowriter_get_property_map(IC4_VIDEO_WRITER* w, IC4_PROPMAP** map) {
    NEED(w && map, false);
    *map = make_propmap(w->props);
    set_ok();
    return true;
}

API bool ic4_videowriter_begin_file_x(IC4_VIDEO_WRITER* w, const char* path, const IC4_IMAGE_TYPE* t, double frame_rate) {
    NEED(w && path && t && frame_rate > 0 && t->width > 0 && t->height > 0, false);
    const char* pix = t->pixel_format == PF_MONO8 ? "gray" : t->pixel_format == PF_MONO16 ? "gray16le"
                    : t->pixel_format == PF_BGR8 ? "bgr24" : t->pixel_format == PF_BGRA8 ? "bgra" : nullptr;
    if (!pix) return fail(E_CONVERSION, "the video writer takes Mono8, Mono16, BGR8 or BGRa8");
    std::lock_guard<std::mutex> l(w->m);
    if (w->fd >= 0) return fail(E_INVALID_PARAM, "a file is already open");
    FILE* probe = open_file(path, "wb");  // reports a missing directory / no access before starting ffmpeg
    if (!probe) return false;
    std::fclose(probe);

    int64_t kbit;
    {
        std::lock_guard<std::mutex> lp(w->props->m);
        kbit = w->props->f[0].i;
    }
    char fps[32];
    *std::to_chars(fps, fps + sizeof fps - 1, frame_rate).ptr = 0;
    std::vector<std::string> args = {"ffmpeg", "-y", "-loglevel", "error", "-f", "rawvideo", "-pix_fmt", pix,
                                     "-s", std::to_string(t->width) + "x" + std::to_string(t->height), "-r", fps,
                                     "-i", "-", "-c:v", w->type == 0 ? "libx264" : "libx265",
                                     "-b:v", std::to_string(kbit) + "k", "-pix_fmt", "yuv420p", "-f", "mp4", path};
    std::vector<char*> argv;
    for (auto& a : args) argv.push_back(&a[0]);
    argv.push_back(nullptr);

    int fds[2];
    if (pipe2(fds, O_CLOEXEC) != 0) return fail(E_INTERNAL, std::string("pipe: ") + std::strerror(errno));
    posix_spawn_file_actions_t fa;
    posix_spawn_file_actions_init(&fa);
    posix_spawn_file_actions_adddup2(&fa, fds[0], 0);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&fa, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int err = posix_spawnp(&pid, "ffmpeg", &fa, nullptr, argv.data(), environ);
    posix_spawn_file_actions_destroy(&fa);
    close(fds[0]);
    if (err != 0) {
        close(fds[1]);
        return fail(E_FILE_WRITE, std::string("cannot start ffmpeg: ") + std::strerror(err));
    }
    w->fd = fds[1];
    w->pid = pid;
    w->t = *t;
    std::lock_guard<std::mutex> lp(w->props->m);
    w->props->file_open = true;
    set_ok();
    return true;
}

API bool ic4_videowriter_finish_file(IC4_VIDEO_WRITER* w) {
    NEED(w, false);
    std::lock_guard<std::mutex> l(w->m);
    if (!finish(w)) return false;
    set_ok();
    return true;
}

API bool ic4_videowriter_add_frame(IC4_VIDEO_WRITER* w, IC4_IMAGEBUFFER* b) {
    NEED(w && b, false);
    std::lock_guard<std::mutex> l(w->m);
    if (w->fd < 0) return fail(E_INVALID_PARAM, "no file is open");
    if (!same_type(b->type, w->t)) return fail(E_IMAGE_TYPE_MISMATCH, "the frame's image type differs from the file's");
    const size_t row = (size_t)w->t.width * bytes_per_pixel(w->t.pixel_format);
    w->frame.resize(row * w->t.height);
    for (uint32_t y = 0; y < w->t.height; ++y) std::memcpy(&w->frame[y * row], b->data + y * b->pitch, row);
    if (!write_all(w->fd, w->frame.data(), w->frame.size())) return fail(E_FILE_WRITE, "the encoder (ffmpeg) stopped taking frames");
    set_ok();
    return true;
}

// Frames are written before the call returns, so the copying variant behaves the same.
API bool ic4_videowriter_add_frame_copy(IC4_VIDEO_WRITER* w, IC4_IMAGEBUFFER* b) { return ic4_videowriter_add_frame(w, b); }
