// Stand-in for the native camera core library (libic4core): grabber, the simulated IMX900
// sensor (synthetic test scene, four exposure groups, free-running or software-triggered),
// queue and snap sinks, stream statistics, device info and the two dialog stand-ins (no GUI:
// the device dialog opens the one simulated camera, the property dialog changes nothing).
// There is no device enumeration, no display, no hardware trigger (Line1 never fires), no
// transport errors and no acquisition start/stop beyond stream setup/stop.
#include <algorithm>
#include <chrono>
#include <cmath>
#include <cstring>
#include <thread>

#include "core.h"  // last: everything after it is hidden unless exported with API

using Clock = std::chrono::steady_clock;

struct Stats {
    std::atomic<uint64_t> device_delivered{0}, transform_delivered{0}, sink_delivered{0}, sink_underrun{0}, sink_ignored{0};
    void reset() { device_delivered = transform_delivered = sink_delivered = sink_underrun = sink_ignored = 0; }
};

// ---------------------------------------------------------------- sinks
enum { KIND_SNAP = 0, KIND_QUEUE = 1 };
enum { MODE_RUN = 0, MODE_PAUSE = 1, MODE_INVALID = -1 };

struct IC4_SINK {
    std::atomic<int> refs{1};
    const int kind;
    Pool* pool;
    std::vector<int32_t> formats;  // empty: any
    std::atomic<int> mode{MODE_RUN};
    std::atomic<bool> attached{false}, cancel{false};

    IC4_SINK(int k, const IC4_ALLOCATOR_CALLBACKS& a, const int32_t* fmts, uint64_t n)
        : kind(k), pool(new Pool(a)), formats(fmts, fmts + (fmts ? n : 0)) {}
    virtual ~IC4_SINK() { pool->close(); }
    virtual bool connect(const IC4_IMAGE_TYPE& t) = 0;
    virtual void deliver(const View& frame, bool chunk, double chunk_exposure, Stats& st) = 0;
    virtual void disconnect() = 0;  // clears attached

    void fill(IC4_IMAGEBUFFER* b, const View& frame, bool chunk, double chunk_exposure, Stats& st) {
        convert_image(frame, b->view(), false);
        b->has_chunk = chunk;
        b->chunk_exposure = chunk_exposure;
        ++st.transform_delivered;
    }
};

static void sink_unref(IC4_SINK* s) {
    if (s && s->refs.fetch_sub(1) == 1) delete s;
}

struct QueueSink : IC4_SINK {
    IC4_QUEUESINK_CALLBACKS cb;
    uint64_t max_output;
    QueueSink(const IC4_QUEUESINK_CONFIG& c)
        : IC4_SINK(KIND_QUEUE, c.allocator, c.pixel_formats, c.num_pixel_formats), cb(c.callbacks), max_output(c.max_output_buffers) {}

    bool connect(const IC4_IMAGE_TYPE& t) override {
        const uint64_t min_buffers = 4;
        pool->set_type(t);
        IC4_IMAGE_TYPE type = t;
        if (cb.sink_connected && !cb.sink_connected(this, nullptr, &type, min_buffers))
            return fail(E_SINK_CONNECT_ABORTED, "sink_connected handler aborted the connection");
        size_t queued;
        {
            std::lock_guard<std::mutex> l(pool->m);
            queued = pool->free_q.size();
        }
        return queued >= min_buffers || pool->add(min_buffers - queued, 0);
    }

    void deliver(const View& frame, bool chunk, double chunk_exposure, Stats& st) override {
        if (mode == MODE_PAUSE) { ++st.sink_ignored; return; }
        IC4_IMAGEBUFFER* b = pool->take(0, false);
        if (!b) { ++st.sink_underrun; return; }
        fill(b, frame, chunk, chunk_exposure, st);
        {
            std::lock_guard<std::mutex> l(pool->m);
            pool->out_q.push_back(b);
            if (max_output && pool->out_q.size() > max_output) {
                IC4_IMAGEBUFFER* old = pool->out_q.front();
                pool->out_q.pop_front();
                old->refs = 0;
                pool->free_q.push_back(old);
            }
        }
        ++st.sink_delivered;
        if (cb.frames_queued) cb.frames_queued(this, nullptr);  // no lock held: the handler pops buffers
    }

    void disconnect() override {
        if (cb.sink_disconnected) cb.sink_disconnected(this, nullptr);
        attached = false;
    }
};

struct SnapSink : IC4_SINK {
    uint64_t on_connect = 1, threshold = 0, max = 8;  // default strategy
    std::mutex sm;
    std::condition_variable cv;
    size_t wanted = 0;  // frames the waiting snap call still collects
    std::vector<IC4_IMAGEBUFFER*> got;

    SnapSink(const IC4_SNAPSINK_CONFIG& c) : IC4_SINK(KIND_SNAP, c.allocator, c.pixel_formats, c.num_pixel_formats) {
        if (c.strategy == 1) {
            on_connect = c.num_buffers_alloc_on_connect;
            threshold = c.num_buffers_allocation_threshold;
            max = c.num_buffers_max;
            pool->free_limit = c.num_buffers_free_threshold;
        }
    }

    bool connect(const IC4_IMAGE_TYPE& t) override {
        pool->set_type(t);
        return pool->add(on_connect, max);
    }

    void deliver(const View& frame, bool chunk, double chunk_exposure, Stats& st) override {
        {
            std::lock_guard<std::mutex> l(sm);
            if (mode == MODE_PAUSE || got.size() >= wanted) { ++st.sink_ignored; return; }
        }
        IC4_IMAGEBUFFER* b = pool->take(max, true);
        if (!b) { ++st.sink_underrun; return; }
        fill(b, frame, chunk, chunk_exposure, st);
        {
            std::lock_guard<std::mutex> l(sm);
            if (got.size() < wanted) {
                got.push_back(b);
                b = nullptr;
                ++st.sink_delivered;
                cv.notify_all();
            }
        }
        if (b) { ++st.sink_ignored; ic4_imagebuffer_unref(b); }
        size_t free_count;
        {
            std::lock_guard<std::mutex> l(pool->m);
            free_count = pool->free_q.size();
        }
        if (free_count < threshold) pool->add(threshold - free_count, max);
    }

    void disconnect() override {
        std::lock_guard<std::mutex> l(sm);
        attached = false;
        cv.notify_all();
    }

    uint64_t snap(IC4_IMAGEBUFFER** out, uint64_t count, int64_t timeout_ms) {
        std::unique_lock<std::mutex> l(sm);
        if (!attached) return fail(E_SINK_NOT_CONNECTED, "the sink is not attached to a streaming grabber"), 0;
        if (wanted) return fail(E_INVALID_PARAM, "another snap call is waiting on this sink"), 0;
        wanted = count;
        auto ready = [&] { return got.size() >= wanted || !attached; };
        if (timeout_ms < 0) cv.wait(l, ready);
        else cv.wait_for(l, std::chrono::milliseconds(timeout_ms), ready);
        size_t n = got.size();
        std::copy(got.begin(), got.end(), out);
        got.clear();
        wanted = 0;
        if (n == 0) return fail(attached ? E_TIMEOUT : E_SNAP_ABORTED, attached ? "timeout waiting for a frame" : "the stream stopped"), 0;
        set_ok();
        return n;
    }
};

API void ic4_sink_unref(IC4_SINK* s) {
    GUARD();
    set_ok();
    sink_unref(s);
}

API bool ic4_sink_is_attached(IC4_SINK* s) {
    NEED(s, false);
    set_ok();
    return s->attached;
}

API int ic4_sink_get_mode(IC4_SINK* s) {
    NEED(s, MODE_INVALID);
    set_ok();
    return s->mode;
}

API bool ic4_sink_set_mode(IC4_SINK* s, int mode) {
    NEED(s && (mode == MODE_RUN || mode == MODE_PAUSE), false);
    s->mode = mode;
    set_ok();
    return true;
}

API bool ic4_queuesink_create(IC4_SINK** sink, const IC4_QUEUESINK_CONFIG* config) {
    NEED(sink && config, false);
    *sink = new QueueSink(*config);
    set_ok();
    return true;
}

static QueueSink* queue_sink(IC4_SINK* s) {
    if (!lib_ready()) return nullptr;
    if (!s || s->kind != KIND_QUEUE) return fail(E_INVALID_PARAM, "not a queue sink"), nullptr;
    return static_cast<QueueSink*>(s);
}

static bool output_type(IC4_SINK* s, IC4_IMAGE_TYPE* t) {
    std::lock_guard<std::mutex> l(s->pool->m);
    if (!s->pool->has_type) return fail(E_SINK_NOT_CONNECTED, "the sink was never connected");
    *t = s->pool->type;
    set_ok();
    return true;
}

API bool ic4_queuesink_alloc_and_queue_buffers(IC4_SINK* s, uint64_t n) {
    QueueSink* q = queue_sink(s);
    if (!q) return false;
    {
        std::lock_guard<std::mutex> l(q->pool->m);
        if (!q->pool->has_type) return fail(E_SINK_NOT_CONNECTED, "the sink was never connected");
    }
    if (!q->pool->add(n, 0)) return false;
    set_ok();
    return true;
}

API bool ic4_queuesink_pop_output_buffer(IC4_SINK* s, IC4_IMAGEBUFFER** b) {
    QueueSink* q = queue_sink(s);
    NEED(q && b, false);
    std::lock_guard<std::mutex> l(q->pool->m);
    if (q->pool->out_q.empty()) return fail(E_NO_DATA, "the output queue is empty");
    *b = q->pool->out_q.front();  // the queue's reference goes to the caller
    q->pool->out_q.pop_front();
    set_ok();
    return true;
}

API bool ic4_queuesink_is_cancel_requested(IC4_SINK* s, bool* cancel) {
    QueueSink* q = queue_sink(s);
    NEED(q && cancel, false);
    *cancel = q->cancel;
    set_ok();
    return true;
}

API bool ic4_queuesink_get_queue_sizes(IC4_SINK* s, IC4_QUEUESINK_QUEUE_SIZES* sizes) {
    QueueSink* q = queue_sink(s);
    NEED(q && sizes, false);
    std::lock_guard<std::mutex> l(q->pool->m);
    sizes->free_queue_length = q->pool->free_q.size();
    sizes->output_queue_length = q->pool->out_q.size();
    set_ok();
    return true;
}

API bool ic4_queuesink_get_output_image_type(IC4_SINK* s, IC4_IMAGE_TYPE* t) {
    QueueSink* q = queue_sink(s);
    NEED(q && t, false);
    return output_type(q, t);
}

API bool ic4_snapsink_create(IC4_SINK** sink, const IC4_SNAPSINK_CONFIG* config) {
    NEED(sink && config, false);
    *sink = new SnapSink(*config);
    set_ok();
    return true;
}

static SnapSink* snap_sink(IC4_SINK* s) {
    if (!lib_ready()) return nullptr;
    if (!s || s->kind != KIND_SNAP) return fail(E_INVALID_PARAM, "not a snap sink"), nullptr;
    return static_cast<SnapSink*>(s);
}

API bool ic4_snapsink_get_output_image_type(IC4_SINK* s, IC4_IMAGE_TYPE* t) {
    SnapSink* q = snap_sink(s);
    NEED(q && t, false);
    return output_type(q, t);
}

API bool ic4_snapsink_snap_single(IC4_SINK* s, IC4_IMAGEBUFFER** b, int64_t timeout_ms) {
    SnapSink* q = snap_sink(s);
    NEED(q && b, false);
    return q->snap(b, 1, timeout_ms) == 1;
}

API uint64_t ic4_snapsink_snap_sequence(IC4_SINK* s, IC4_IMAGEBUFFER** buffers, uint64_t count, int64_t timeout_ms) {
    SnapSink* q = snap_sink(s);
    NEED(q && buffers && count, 0);
    return q->snap(buffers, count, timeout_ms);
}

// ---------------------------------------------------------------- sensor
struct IC4_GRABBER {
    std::atomic<int> refs{1};
    std::mutex op;  // serializes open/close/setup/stop; never taken by the stream thread
    std::mutex m;   // guards cam and sink
    std::shared_ptr<Camera> cam;
    IC4_SINK* sink = nullptr;
    std::thread th;
    Stats stats;
};

// Pixel (r,c) = dark(r,c) + scene(r,c,n) * exposure(group)/10000 * 10^(gain/20), group = (r%2, c%2).
struct Sensor {
    IC4_IMAGE_TYPE t;
    std::vector<uint8_t> frame;
    std::vector<float> dark[5], col;  // dark offset rows by r%5; scene column profile of this frame

    explicit Sensor(const IC4_IMAGE_TYPE& type) : t(type), frame((size_t)type.width * type.height * bytes_per_pixel(type.pixel_format)) {
        for (int r5 = 0; r5 < 5; ++r5)
            for (uint32_t c = 0; c < t.width; ++c) dark[r5].push_back(4.0f + (float)((r5 * 7 + c * 13) % 5));
        col.resize(t.width);
    }
    View view() { return View{frame.data(), (int64_t)t.width * bytes_per_pixel(t.pixel_format), t}; }

    void make(uint64_t n, const double k[4]) {
        const uint32_t w = t.width, h = t.height, bar_pos = (uint32_t)((n * 8) % w), bar_w = std::max(2u, w / 16);
        for (uint32_t c = 0; c < w; ++c) col[c] = 60.0f * c / w + (((c + w - bar_pos) % w) < bar_w ? 30.0f : 0.0f);
        const bool mono16 = t.pixel_format == PF_MONO16;
        for (uint32_t r = 0; r < h; ++r) {
            const float row = 30.0f * r / h, ke = (float)k[(r & 1) * 2], ko = (float)k[(r & 1) * 2 + 1];
            const float* d = dark[r % 5].data();
            uint8_t* p8 = frame.data() + (size_t)r * w * (mono16 ? 2 : 1);
            uint16_t* p16 = (uint16_t*)p8;
            for (uint32_t c = 0; c < w; ++c) {
                float v = d[c] + (col[c] + row) * ((c & 1) ? ko : ke);
                if (mono16) p16[c] = (uint16_t)std::min(65535.0f, v * 256.0f + 0.5f);
                else p8[c] = (uint8_t)std::min(255.0f, v + 0.5f);
            }
        }
    }

    double mean8() const {  // sampled mean on the 8-bit scale
        double sum = 0;
        size_t count = 0, bpp = bytes_per_pixel(t.pixel_format);
        for (uint32_t r = 0; r < t.height; r += 8)
            for (uint32_t c = 0; c < t.width; c += 8, ++count) {
                const uint8_t* p = frame.data() + ((size_t)r * t.width + c) * bpp;
                sum += bpp == 2 ? *(const uint16_t*)p / 256.0 : *p;
            }
        return count ? sum / count : 0;
    }
};

// Auto exposure / gain: a proportional step toward mid grey.
static void auto_adjust(Camera& cam, double mean) {
    const double ratio = 128.0 / std::max(mean, 1.0);
    if (cam.f[F_EXPAUTO].i == 1) {
        const double step = std::clamp(std::sqrt(ratio), 0.8, 1.25);
        const Feature& f = cam.f[F_EXPOSURE];
        for (int g = cam.f[F_EXPMODE].i ? 1 : 0; g < (cam.f[F_EXPMODE].i ? 5 : 1); ++g) {
            double v = std::clamp(cam.exposure[g] * step, f.dmin, f.dmax);
            if (check_float(f, v)) cam.exposure[g] = v;
        }
    }
    if (cam.f[F_GAINAUTO].i == 1) {
        const Feature& f = cam.f[F_GAIN];
        double v = std::clamp(cam.f[F_GAIN].d + std::clamp(10.0 * std::log10(ratio), -1.0, 1.0), f.dmin, f.dmax);
        if (check_float(f, v)) cam.f[F_GAIN].d = v;
    }
}

static void stream_thread(IC4_GRABBER* g, std::shared_ptr<Camera> cam, IC4_SINK* sink, IC4_IMAGE_TYPE type) {
    Sensor sensor(type);
    auto next = Clock::now();
    for (uint64_t n = 0;; ++n) {
        double k[4], chunk_exposure;
        bool chunk, autos;
        {
            std::unique_lock<std::mutex> l(cam->m);
            while (true) {
                if (cam->stop) return;
                if (!cam->acquiring) { cam->cv.wait(l); continue; }
                if (cam->f[F_TRIGMODE].i == 1) {  // triggered: only software triggers fire
                    next = Clock::now();
                    if (cam->pending_triggers > 0) { --cam->pending_triggers; break; }
                    cam->cv.wait(l);
                    continue;
                }
                if (Clock::now() >= next) break;
                cam->cv.wait_until(l, next);
            }
            auto period = std::chrono::duration_cast<Clock::duration>(std::chrono::duration<double>(1.0 / cam->f[F_FRAMERATE].d));
            next = std::max(next + period, Clock::now() - period);
            const bool individual = cam->f[F_EXPMODE].i == 1;
            const double gain = std::pow(10.0, cam->f[F_GAIN].d / 20.0);
            for (int q = 0; q < 4; ++q) k[q] = cam->exposure[individual ? q + 1 : 0] / 10000.0 * gain;
            chunk = cam->f[F_CHUNKMODE].i != 0;
            chunk_exposure = cam->exposure[individual ? 1 : 0];
            autos = cam->f[F_EXPAUTO].i == 1 || cam->f[F_GAINAUTO].i == 1;
        }
        sensor.make(n, k);
        ++g->stats.device_delivered;
        sink->deliver(sensor.view(), chunk, chunk_exposure, g->stats);
        if (autos) {
            double mean = sensor.mean8();
            std::lock_guard<std::mutex> l(cam->m);
            auto_adjust(*cam, mean);
        }
    }
}

// ---------------------------------------------------------------- grabber
static bool stop_stream(IC4_GRABBER* g) {  // g->op held
    IC4_SINK* s;
    std::shared_ptr<Camera> cam;
    {
        std::lock_guard<std::mutex> l(g->m);
        s = g->sink;
        cam = g->cam;
    }
    if (!s) return true;
    if (g->th.get_id() == std::this_thread::get_id()) return fail(E_INVALID_PARAM, "cannot stop the stream from a sink callback");
    s->cancel = true;
    {
        std::lock_guard<std::mutex> l(cam->m);
        cam->stop = true;
        cam->cv.notify_all();
    }
    g->th.join();
    {
        std::lock_guard<std::mutex> l(cam->m);
        cam->streaming = cam->acquiring = cam->stop = false;
        cam->pending_triggers = 0;
    }
    s->disconnect();
    s->cancel = false;
    {
        std::lock_guard<std::mutex> l(g->m);
        g->sink = nullptr;
    }
    sink_unref(s);
    return true;
}

static bool close_device(IC4_GRABBER* g) {  // g->op held
    if (!stop_stream(g)) return false;
    std::lock_guard<std::mutex> l(g->m);
    if (g->cam) {
        std::lock_guard<std::mutex> lc(g->cam->m);
        g->cam->valid = false;
    }
    g->cam.reset();
    return true;
}

// Opens the simulated camera, applying saved values first; on failure the grabber is unchanged.
static bool open_device(IC4_GRABBER* g, const StateDoc* doc) {
    auto cam = std::make_shared<Camera>();
    if (doc) {
        std::lock_guard<std::mutex> l(cam->m);
        if (!check_state(*cam, *doc) || !apply_state(*cam, *doc)) return false;
    }
    std::lock_guard<std::mutex> op(g->op);
    if (!close_device(g)) return false;
    std::lock_guard<std::mutex> l(g->m);
    g->cam = cam;
    set_ok();
    return true;
}

static std::shared_ptr<Camera> device(IC4_GRABBER* g) {
    if (!lib_ready()) return nullptr;
    if (!g) return fail(E_INVALID_PARAM, "grabber is NULL"), nullptr;
    std::lock_guard<std::mutex> l(g->m);
    if (!g->cam) fail(E_DEVICE_INVALID, "no device is open");
    return g->cam;
}

API bool ic4_grabber_create(IC4_GRABBER** g) {
    NEED(g, false);
    *g = new IC4_GRABBER;
    set_ok();
    return true;
}

API void ic4_grabber_unref(IC4_GRABBER* g) {
    GUARD();
    set_ok();
    if (!g || g->refs.fetch_sub(1) != 1) return;
    {
        std::lock_guard<std::mutex> op(g->op);
        close_device(g);
    }
    if (g->th.joinable()) g->th.detach();  // only when released from its own sink callback
    delete g;
}

API bool ic4_grabber_is_device_valid(IC4_GRABBER* g) {
    NEED(g, false);
    std::lock_guard<std::mutex> l(g->m);
    set_ok();
    return g->cam != nullptr;
}

API bool ic4_grabber_is_streaming(IC4_GRABBER* g) {
    NEED(g, false);
    std::lock_guard<std::mutex> l(g->m);
    set_ok();
    return g->sink != nullptr;
}

struct IC4_DEVICE_INFO {
    std::atomic<int> refs{1};
    std::string model = CAMERA_MODEL, unique = std::string(CAMERA_MODEL) + " " + CAMERA_SERIAL;
};

API bool ic4_grabber_get_device(IC4_GRABBER* g, IC4_DEVICE_INFO** info) {
    NEED(info, false);
    if (!device(g)) return false;
    *info = new IC4_DEVICE_INFO;
    set_ok();
    return true;
}

API void ic4_devinfo_unref(IC4_DEVICE_INFO* info) {
    GUARD();
    set_ok();
    if (info && info->refs.fetch_sub(1) == 1) delete info;
}

API const char* ic4_devinfo_get_model_name(IC4_DEVICE_INFO* info) {
    NEED(info, nullptr);
    set_ok();
    return info->model.c_str();
}

API const char* ic4_devinfo_get_unique_name(IC4_DEVICE_INFO* info) {
    NEED(info, nullptr);
    set_ok();
    return info->unique.c_str();
}

API bool ic4_grabber_device_get_property_map(IC4_GRABBER* g, IC4_PROPMAP** map) {
    NEED(map, false);
    auto cam = device(g);
    if (!cam) return false;
    *map = make_propmap(cam);
    set_ok();
    return true;
}

API bool ic4_grabber_device_close(IC4_GRABBER* g) {
    if (!device(g)) return false;
    std::lock_guard<std::mutex> op(g->op);
    if (!close_device(g)) return false;
    set_ok();
    return true;
}

static bool open_from_text(IC4_GRABBER* g, const std::string& text) {
    StateDoc doc;
    if (!parse_state(text, doc)) return false;
    if (!doc.has_device) return fail(E_PARSE, "the state names no device");
    if (doc.model != CAMERA_MODEL || doc.serial != CAMERA_SERIAL)
        return fail(E_DEVICE_NOT_FOUND, "device not found: " + doc.model + " " + doc.serial);
    return open_device(g, &doc);
}

API bool ic4_grabber_device_open_from_state(IC4_GRABBER* g, const void* data, uint64_t size) {
    NEED(g && (data || !size), false);
    return open_from_text(g, std::string((const char*)data, size));
}

API bool ic4_grabber_device_open_from_state_file_x(IC4_GRABBER* g, const char* path) {
    NEED(g, false);
    std::string text;
    return read_file(path, text) && open_from_text(g, text);
}

static bool save_state(IC4_GRABBER* g, std::string& doc) {
    auto cam = device(g);
    if (!cam) return false;
    std::lock_guard<std::mutex> l(cam->m);
    doc = serialize_model(*cam, true);
    return true;
}

API bool ic4_grabber_device_save_state(IC4_GRABBER* g, void* (*alloc)(uint64_t), void** data, uint64_t* size) {
    NEED(alloc && data && size, false);
    std::string doc;
    return save_state(g, doc) && copy_to_allocator(doc, alloc, data, size);
}

API bool ic4_grabber_device_save_state_to_file_x(IC4_GRABBER* g, const char* path) {
    std::string doc;
    if (!save_state(g, doc) || !write_file(path, doc)) return false;
    set_ok();
    return true;
}

API bool ic4_grabber_stream_setup(IC4_GRABBER* g, IC4_SINK* sink, void* /*display*/, bool start_acquisition) {
    NEED(g && sink, false);
    std::lock_guard<std::mutex> op(g->op);
    auto cam = device(g);
    if (!cam) return false;
    {
        std::lock_guard<std::mutex> l(g->m);
        if (g->sink) return fail(E_INVALID_PARAM, "the grabber is already streaming");
    }
    bool expected = false;
    if (!sink->attached.compare_exchange_strong(expected, true)) return fail(E_SINK_ALREADY_ATTACHED, "the sink is attached elsewhere");
    IC4_IMAGE_TYPE dev;
    {
        std::lock_guard<std::mutex> l(cam->m);
        dev = {(int32_t)cam->f[F_PIXELFORMAT].i, (uint32_t)cam->f[F_WIDTH].i, (uint32_t)cam->f[F_HEIGHT].i};
        cam->streaming = true;
    }
    IC4_IMAGE_TYPE out = dev;
    bool ok = sink->formats.empty() || std::count(sink->formats.begin(), sink->formats.end(), dev.pixel_format);
    for (size_t k = 0; !ok && k < sink->formats.size(); ++k)
        if (can_convert(dev.pixel_format, sink->formats[k])) out.pixel_format = sink->formats[k], ok = true;
    if (!ok) fail(E_CONVERSION, "the device format converts to none of the sink's formats");
    g->stats.reset();
    if (!ok || !sink->connect(out)) {  // callbacks run without locks
        std::lock_guard<std::mutex> l(cam->m);
        cam->streaming = false;
        sink->attached = false;
        return false;
    }
    {
        std::lock_guard<std::mutex> l(cam->m);
        cam->acquiring = start_acquisition;
        cam->stop = false;
        cam->pending_triggers = 0;
    }
    sink->refs.fetch_add(1);
    {
        std::lock_guard<std::mutex> l(g->m);
        g->sink = sink;
    }
    g->th = std::thread(stream_thread, g, cam, sink, dev);
    set_ok();
    return true;
}

API bool ic4_grabber_stream_stop(IC4_GRABBER* g) {
    if (!device(g)) return false;
    std::lock_guard<std::mutex> op(g->op);
    if (!stop_stream(g)) return false;
    set_ok();
    return true;
}

API bool ic4_grabber_get_stream_stats(IC4_GRABBER* g, IC4_STREAM_STATS_V2* st) {
    NEED(g && st, false);
    *st = IC4_STREAM_STATS_V2{};
    st->device_delivered = g->stats.device_delivered;
    st->transform_delivered = g->stats.transform_delivered;
    st->sink_delivered = g->stats.sink_delivered;
    st->sink_underrun = g->stats.sink_underrun;
    st->sink_ignored = g->stats.sink_ignored;
    set_ok();
    return true;
}

// ---------------------------------------------------------------- dialog stand-ins (no GUI)
API bool ic4_gui_grabber_select_device(void* /*parent*/, IC4_GRABBER* g) {
    NEED(g, false);
    return open_device(g, nullptr);
}

API bool ic4_gui_grabber_show_device_properties(void* /*parent*/, IC4_GRABBER* g, int /*flags*/, const char* /*category*/,
                                                const char* /*title*/, int /*visibility*/, const char* /*filter*/) {
    if (!device(g)) return false;
    set_ok();
    return true;
}
