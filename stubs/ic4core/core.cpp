// Stand-in for the native camera core library (libic4core) and the simulated IMX900 camera:
// library init, per-thread last error, files, image buffers, pixel format conversion (Mono8,
// Mono16, BGR8, BGRa8 only; no Bayer/packed/YUV formats) and the BMP writer (no other file formats).
#include <algorithm>
#include <cerrno>
#include <cstdlib>
#include <cstring>
#include <sys/stat.h>

#include "core.h"  // last: everything after it is hidden unless exported with API

// ---------------------------------------------------------------- library and errors
static std::atomic<bool> g_initialized{false};
static thread_local int t_code = E_OK;
static thread_local std::string t_message;
static thread_local std::string t_message_out;  // what ic4_get_last_error handed out

bool fail(int code, const std::string& message) {
    t_code = code;
    t_message = message;
    return false;
}

void set_ok() {
    t_code = E_OK;
    t_message.clear();
}

void last_error(int& code, std::string& message) {
    code = t_code;
    message = t_message;
}

bool lib_ready() {
    if (g_initialized) return true;
    return fail(E_NOT_INITIALIZED, "Library not initialized (call ic4_init_library first)");
}

API bool ic4_init_library() {
    g_initialized = true;
    set_ok();
    return true;
}

API bool ic4_get_last_error(int* code, const char** message) {
    if (!code || !message) return false;
    *code = t_code;
    t_message_out = t_message;
    *message = t_message_out.c_str();
    return true;
}

// ---------------------------------------------------------------- files
FILE* open_file(const char* path, const char* mode) {
    if (!path || !*path) return fail(E_INVALID_PARAM, "empty path"), nullptr;
    FILE* fp = std::fopen(path, mode);
    if (fp) return fp;
    int err = errno;
    std::string what = std::string(path) + ": " + std::strerror(err);
    bool dir_exists = false;
    if (mode[0] == 'w') {  // a missing file in an existing directory cannot be created: access denied
        std::string dir = path;
        size_t slash = dir.rfind('/');
        dir = slash == std::string::npos ? "." : slash == 0 ? "/" : dir.substr(0, slash);
        struct stat st;
        dir_exists = stat(dir.c_str(), &st) == 0 && S_ISDIR(st.st_mode);
    }
    if ((err == ENOENT || err == ENOTDIR) && !dir_exists) fail(E_FILE_NOT_FOUND, what);
    else fail(E_FILE_ACCESS, what);
    return nullptr;
}

bool read_file(const char* path, std::string& out) {
    FILE* fp = open_file(path, "rb");
    if (!fp) return false;
    char chunk[65536];
    size_t n;
    out.clear();
    while ((n = std::fread(chunk, 1, sizeof chunk, fp)) > 0) out.append(chunk, n);
    bool bad = std::ferror(fp);
    std::fclose(fp);
    return bad ? fail(E_FILE_READ, std::string("cannot read ") + path) : true;
}

bool write_file(const char* path, const std::string& data) {
    FILE* fp = open_file(path, "wb");
    if (!fp) return false;
    bool good = std::fwrite(data.data(), 1, data.size(), fp) == data.size();
    good = (std::fclose(fp) == 0) && good;
    return good ? true : fail(E_FILE_WRITE, std::string("cannot write ") + path);
}

bool copy_to_allocator(const std::string& doc, void* (*alloc)(uint64_t), void** data, uint64_t* size) {
    void* p = alloc(doc.size());
    if (!p) return fail(E_OUT_OF_MEMORY, "allocator returned NULL");
    std::memcpy(p, doc.data(), doc.size());
    *data = p;
    *size = doc.size();
    set_ok();
    return true;
}

// ---------------------------------------------------------------- pixel formats and conversion
int bytes_per_pixel(int32_t fmt) {
    switch (fmt) {
    case PF_MONO8: return 1;
    case PF_MONO16: return 2;
    case PF_BGR8: return 3;
    case PF_BGRA8: return 4;
    default: return 0;
    }
}

bool can_convert(int32_t from, int32_t to) {
    if (!bytes_per_pixel(from) || !bytes_per_pixel(to)) return false;
    if (from == to) return true;
    bool mono_from = from == PF_MONO8 || from == PF_MONO16;
    return mono_from;  // Mono8 <-> Mono16, mono -> BGR8 / BGRa8
}

bool same_type(const IC4_IMAGE_TYPE& a, const IC4_IMAGE_TYPE& b) {
    return a.pixel_format == b.pixel_format && a.width == b.width && a.height == b.height;
}

void convert_image(const View& s, const View& d, bool scale_contrast) {
    const uint32_t w = s.t.width, h = s.t.height;
    const int32_t sf = s.t.pixel_format, df = d.t.pixel_format;
    if (sf == df) {
        size_t row = (size_t)w * bytes_per_pixel(sf);
        for (uint32_t y = 0; y < h; ++y) std::memcpy(d.p + y * d.pitch, s.p + y * s.pitch, row);
        return;
    }
    // Mono16 narrowed to 8 bit: high byte, or the source's min..max stretched to 0..255.
    uint32_t lo = 0, range = 0;
    if (sf == PF_MONO16 && scale_contrast) {
        uint16_t mn = 65535, mx = 0;
        for (uint32_t y = 0; y < h; ++y) {
            const uint16_t* r = (const uint16_t*)(s.p + y * s.pitch);
            for (uint32_t x = 0; x < w; ++x) { mn = std::min(mn, r[x]); mx = std::max(mx, r[x]); }
        }
        if (mx > mn) { lo = mn; range = mx - mn; }
    }
    const int dbpp = bytes_per_pixel(df);
    for (uint32_t y = 0; y < h; ++y) {
        const uint8_t* s8 = s.p + y * s.pitch;
        const uint16_t* s16 = (const uint16_t*)s8;
        uint8_t* d8 = d.p + y * d.pitch;
        if (df == PF_MONO16) {  // from Mono8
            uint16_t* d16 = (uint16_t*)d8;
            for (uint32_t x = 0; x < w; ++x) d16[x] = (uint16_t)(s8[x] << 8);
            continue;
        }
        for (uint32_t x = 0; x < w; ++x) {
            uint8_t v;
            if (sf == PF_MONO8) v = s8[x];
            else if (range) v = (uint8_t)(((uint32_t)(s16[x] - lo) * 255u + range / 2) / range);
            else v = (uint8_t)(s16[x] >> 8);
            uint8_t* px = d8 + (size_t)x * dbpp;
            px[0] = v;
            if (dbpp >= 3) { px[1] = v; px[2] = v; }
            if (dbpp == 4) px[3] = 255;
        }
    }
}

// ---------------------------------------------------------------- image buffers
IC4_IMAGEBUFFER* buffer_ref(IC4_IMAGEBUFFER* b) {
    b->refs.fetch_add(1);
    return b;
}

API void ic4_imagebuffer_unref(IC4_IMAGEBUFFER* b) {
    GUARD();
    if (!b) return;
    set_ok();
    if (b->refs.fetch_sub(1) != 1) return;
    if (b->pool) { b->pool->recycle(b); return; }
    if (b->on_release) b->on_release(b->data, b->size, b->on_release_user);
    delete b;
}

API bool ic4_imagebuffer_get_image_type(IC4_IMAGEBUFFER* b, IC4_IMAGE_TYPE* t) {
    GUARD(false);
    NEED(b && t, false);
    *t = b->type;
    set_ok();
    return true;
}

API void* ic4_imagebuffer_get_ptr(IC4_IMAGEBUFFER* b) {
    GUARD(nullptr);
    NEED(b, nullptr);
    set_ok();
    return b->data;
}

API int64_t ic4_imagebuffer_get_pitch(IC4_IMAGEBUFFER* b) {
    GUARD(0);
    NEED(b, 0);
    set_ok();
    return b->pitch;
}

API uint64_t ic4_imagebuffer_get_buffer_size(IC4_IMAGEBUFFER* b) {
    GUARD(0);
    NEED(b, 0);
    set_ok();
    return b->size;
}

API bool ic4_imagebuffer_wrap_memory(IC4_IMAGEBUFFER** out, void* data, uint64_t size, int64_t pitch,
                                     const IC4_IMAGE_TYPE* t, void (*on_release)(void*, uint64_t, void*),
                                     void* user) {
    GUARD(false);
    NEED(out && data && t, false);
    int bpp = bytes_per_pixel(t->pixel_format);
    if (!bpp) return fail(E_INVALID_PARAM, "pixel format not supported (Mono8, Mono16, BGR8, BGRa8 only)");
    if (t->width == 0 || t->height == 0) return fail(E_INVALID_PARAM, "empty image type");
    if (pitch < (int64_t)t->width * bpp) return fail(E_INVALID_PARAM, "pitch smaller than a row");
    if (size < (uint64_t)pitch * t->height) return fail(E_INVALID_PARAM, "buffer smaller than pitch * height");
    auto* b = new IC4_IMAGEBUFFER;
    b->type = *t;
    b->data = (uint8_t*)data;
    b->pitch = pitch;
    b->size = size;
    b->on_release = on_release;
    b->on_release_user = user;
    *out = b;
    set_ok();
    return true;
}

API bool ic4_imagebuffer_copy(IC4_IMAGEBUFFER* src, IC4_IMAGEBUFFER* dst, uint32_t flags) {
    GUARD(false);
    NEED(src && dst, false);
    if (src->type.width != dst->type.width || src->type.height != dst->type.height)
        return fail(E_INVALID_PARAM, "source and destination sizes differ");
    if (!can_convert(src->type.pixel_format, dst->type.pixel_format))
        return fail(E_CONVERSION, "conversion between these pixel formats is not supported");
    convert_image(src->view(), dst->view(), flags & 1);
    set_ok();
    return true;
}

static void put16(std::string& s, uint32_t v) { s += (char)(v & 255); s += (char)((v >> 8) & 255); }
static void put32(std::string& s, uint32_t v) { put16(s, v & 0xffff); put16(s, v >> 16); }

API bool ic4_imagebuffer_save_as_bmp_x(IC4_IMAGEBUFFER* b, const char* path, bool /*store_bayer_raw*/) {
    GUARD(false);
    NEED(b && path, false);
    const int32_t fmt = b->type.pixel_format;
    if (!bytes_per_pixel(fmt)) return fail(E_CONVERSION, "pixel format cannot be stored as BMP");
    const uint32_t w = b->type.width, h = b->type.height;
    const int out_bpp = (fmt == PF_BGR8) ? 3 : (fmt == PF_BGRA8) ? 4 : 1;
    const uint32_t row = ((w * out_bpp) + 3) & ~3u;
    const uint32_t palette = out_bpp == 1 ? 1024 : 0;
    std::string hdr;
    hdr += "BM";
    put32(hdr, 54 + palette + row * h);
    put32(hdr, 0);
    put32(hdr, 54 + palette);
    put32(hdr, 40);
    put32(hdr, w);
    put32(hdr, h);  // positive: rows bottom-up
    put16(hdr, 1);
    put16(hdr, (uint16_t)(out_bpp * 8));
    put32(hdr, 0);  // BI_RGB
    put32(hdr, row * h);
    put32(hdr, 2835);
    put32(hdr, 2835);
    put32(hdr, palette ? 256 : 0);
    put32(hdr, 0);
    for (uint32_t i = 0; palette && i < 256; ++i) put32(hdr, i * 0x010101u);

    FILE* fp = open_file(path, "wb");
    if (!fp) return false;
    bool good = std::fwrite(hdr.data(), 1, hdr.size(), fp) == hdr.size();
    std::vector<uint8_t> line(row, 0);
    for (uint32_t y = h; good && y-- > 0;) {
        const uint8_t* src = b->data + y * b->pitch;
        if (fmt == PF_MONO16)
            for (uint32_t x = 0; x < w; ++x) line[x] = (uint8_t)(((const uint16_t*)src)[x] >> 8);
        else
            std::memcpy(line.data(), src, (size_t)w * out_bpp);
        good = std::fwrite(line.data(), 1, row, fp) == row;
    }
    good = (std::fclose(fp) == 0) && good;
    if (!good) return fail(E_FILE_WRITE, std::string("cannot write ") + path);
    set_ok();
    return true;
}

// ---------------------------------------------------------------- buffer pool of a sink
IC4_IMAGEBUFFER* Pool::make() {
    int bpp = bytes_per_pixel(type.pixel_format);
    auto* b = new IC4_IMAGEBUFFER;
    b->type = type;
    b->pitch = (int64_t)type.width * bpp;
    b->size = (uint64_t)b->pitch * type.height;
    b->pool = this;
    void* p = nullptr;
    if (alloc.allocate_buffer) {
        if (!alloc.allocate_buffer(nullptr, b->size, 64, &p, &b->mem_user)) p = nullptr;
    } else {
        p = std::aligned_alloc(64, (b->size + 63) & ~(uint64_t)63);
    }
    if (!p) { delete b; return nullptr; }
    b->data = (uint8_t*)p;
    return b;
}

void Pool::destroy(IC4_IMAGEBUFFER* b) {
    if (alloc.allocate_buffer) { if (alloc.free_buffer) alloc.free_buffer(nullptr, b->data, b->mem_user); }
    else std::free(b->data);
    delete b;
    bool finished;
    {
        std::lock_guard<std::mutex> l(m);
        --total;
        finished = !sink_alive && total == 0;
    }
    if (finished) {
        if (alloc.release) alloc.release(nullptr);
        delete this;
    }
}

void Pool::set_type(const IC4_IMAGE_TYPE& t) {
    std::vector<IC4_IMAGEBUFFER*> drop;
    {
        std::lock_guard<std::mutex> l(m);
        type = t;
        has_type = true;
        std::deque<IC4_IMAGEBUFFER*> keep;
        for (auto* b : free_q) { if (same_type(b->type, t)) keep.push_back(b); else drop.push_back(b); }
        free_q.swap(keep);
    }
    for (auto* b : drop) destroy(b);
}

bool Pool::add(size_t n, size_t max_total) {
    for (size_t k = 0; k < n; ++k) {
        {
            std::lock_guard<std::mutex> l(m);
            if (max_total && total >= max_total) return true;
            ++total;
        }
        IC4_IMAGEBUFFER* b = make();
        std::lock_guard<std::mutex> l(m);
        if (!b) { --total; return fail(E_OUT_OF_MEMORY, "buffer allocation failed"); }
        b->refs = 0;
        free_q.push_back(b);
    }
    return true;
}

IC4_IMAGEBUFFER* Pool::take(size_t max_total, bool allocate) {
    {
        std::lock_guard<std::mutex> l(m);
        if (!free_q.empty()) {
            IC4_IMAGEBUFFER* b = free_q.front();
            free_q.pop_front();
            b->refs = 1;
            b->has_chunk = false;
            return b;
        }
        if (!allocate || (max_total && total >= max_total)) return nullptr;
        ++total;
    }
    IC4_IMAGEBUFFER* b = make();
    if (!b) { std::lock_guard<std::mutex> l(m); --total; }
    return b;
}

void Pool::recycle(IC4_IMAGEBUFFER* b) {
    {
        std::lock_guard<std::mutex> l(m);
        if (sink_alive && has_type && same_type(b->type, type) && (!free_limit || free_q.size() < free_limit)) {
            free_q.push_back(b);
            return;
        }
    }
    destroy(b);
}

void Pool::close() {
    std::vector<IC4_IMAGEBUFFER*> drop;
    bool finished;
    {
        std::lock_guard<std::mutex> l(m);
        sink_alive = false;
        drop.assign(free_q.begin(), free_q.end());
        drop.insert(drop.end(), out_q.begin(), out_q.end());
        free_q.clear();
        out_q.clear();
        finished = total == 0;
    }
    if (finished) {
        if (alloc.release) alloc.release(nullptr);
        delete this;
        return;
    }
    for (auto* b : drop) destroy(b);  // the last one finishes the pool unless buffers are still out
}
