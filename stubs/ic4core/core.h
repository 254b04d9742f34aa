// Stand-in for the native camera core library (libic4core) and for the camera it drives: a
// simulated IMX900 sensor with four individually exposed pixel groups. Written from the managed
// callers (ic4/src/NativeInterface.cs and its users). It does not talk to real hardware, has
// no GenICam transport, no device enumeration API, no display and no GUI (the two dialog functions
// are stand-ins that open the simulated camera / change nothing).
#pragma once
#include <atomic>
#include <condition_variable>
#include <cstdint>
#include <cstdio>
#include <deque>
#include <memory>
#include <mutex>
#include <string>
#include <vector>

// Only the API functions are exported; the rest of the library (after this header) is hidden.
#define API extern "C" __attribute__((visibility("default")))
#pragma GCC visibility push(hidden)

// Error codes (C# ErrorCode)
enum {
    E_OK = 0, E_INTERNAL = 2, E_OUT_OF_MEMORY = 4, E_NOT_INITIALIZED = 5, E_INVALID_PARAM = 7,
    E_CONVERSION = 8, E_NO_DATA = 9, E_FEATURE_NOT_FOUND = 101, E_TYPE_MISMATCH = 103,
    E_ACCESS_DENIED = 106, E_NOT_IMPLEMENTED = 107, E_VALUE_ERROR = 108, E_CHUNK_NOT_CONNECTED = 109,
    E_BUFFER_TOO_SMALL = 50, E_SNAP_ABORTED = 53, E_FILE_WRITE = 201, E_FILE_ACCESS = 202,
    E_FILE_NOT_FOUND = 203, E_FILE_READ = 204, E_DEVICE_INVALID = 13, E_DEVICE_NOT_FOUND = 16,
    E_PARSE = 21, E_TIMEOUT = 27, E_SINK_NOT_CONNECTED = 38, E_IMAGE_TYPE_MISMATCH = 39,
    E_SINK_ALREADY_ATTACHED = 40, E_SINK_CONNECT_ABORTED = 41,
};

// Pixel formats (C# PixelFormat)
enum { PF_MONO8 = 17301505, PF_MONO16 = 17825799, PF_BGR8 = 35127317, PF_BGRA8 = 35651607 };

// Property types, increment modes (C# PropertyType, PropertyIncrementMode)
enum { T_INTEGER = 1, T_FLOAT = 2, T_ENUM = 3, T_BOOL = 4, T_STRING = 5, T_COMMAND = 6, T_CATEGORY = 7, T_REGISTER = 8 };
enum { INC_INCREMENT = 0, INC_VALUESET = 1, INC_NONE = 2 };

// ---- C structs shared with the managed side (same field order) ----
struct IC4_IMAGE_TYPE { int32_t pixel_format; uint32_t width; uint32_t height; };
struct IC4_ALLOCATOR_CALLBACKS {
    void (*release)(void* context);
    bool (*allocate_buffer)(void* context, uint64_t size, uint64_t alignment, void** ptr, void** user_data);
    void (*free_buffer)(void* context, void* ptr, void* user_data);
};
struct IC4_SINK;
struct IC4_QUEUESINK_CALLBACKS {
    bool (*sink_connected)(IC4_SINK* sink, void* context, IC4_IMAGE_TYPE* type, uint64_t min_buffers_required);
    void (*frames_queued)(IC4_SINK* sink, void* context);
    void (*sink_disconnected)(IC4_SINK* sink, void* context);
};
struct IC4_QUEUESINK_CONFIG {
    IC4_QUEUESINK_CALLBACKS callbacks;
    const int32_t* pixel_formats;
    uint64_t num_pixel_formats;
    IC4_ALLOCATOR_CALLBACKS allocator;
    uint64_t max_output_buffers;
};
struct IC4_QUEUESINK_QUEUE_SIZES { uint64_t free_queue_length, output_queue_length; };
struct IC4_SNAPSINK_CONFIG {
    int32_t strategy; // 0 default, 1 custom
    uint64_t num_buffers_alloc_on_connect, num_buffers_allocation_threshold, num_buffers_free_threshold, num_buffers_max;
    const int32_t* pixel_formats;
    uint64_t num_pixel_formats;
    IC4_ALLOCATOR_CALLBACKS allocator;
};
struct IC4_STREAM_STATS_V2 {
    uint64_t device_delivered, device_transmission_error, device_transform_underrun, device_underrun,
        transform_delivered, transform_underrun, sink_delivered, sink_underrun, sink_ignored;
};

// ---- errors (core.cpp) ----
bool fail(int code, const std::string& message);  // sets the thread's last error, returns false
void set_ok();
void last_error(int& code, std::string& message);
bool lib_ready();                                 // false (and error set) before ic4_init_library
#define GUARD(ret) do { if (!lib_ready()) return ret; } while (0)
#define NEED(cond, ret) do { if (!lib_ready()) return ret; if (!(cond)) { fail(E_INVALID_PARAM, "invalid argument: " #cond); return ret; } } while (0)

// ---- files (core.cpp) ----
FILE* open_file(const char* path, const char* mode);  // sets file errors on failure
bool read_file(const char* path, std::string& out);
bool write_file(const char* path, const std::string& data);
// Hands a serialized document to the caller's allocator, as the *_serialize/*_save_state calls do.
bool copy_to_allocator(const std::string& doc, void* (*alloc)(uint64_t), void** data, uint64_t* size);

// ---- images (core.cpp) ----
int bytes_per_pixel(int32_t fmt);                      // 0: format not handled
bool can_convert(int32_t from, int32_t to);
struct View { uint8_t* p; int64_t pitch; IC4_IMAGE_TYPE t; };
void convert_image(const View& src, const View& dst, bool scale_contrast);  // formats checked by caller
bool same_type(const IC4_IMAGE_TYPE& a, const IC4_IMAGE_TYPE& b);

struct Pool;
struct IC4_IMAGEBUFFER {
    std::atomic<int> refs{1};
    IC4_IMAGE_TYPE type{};
    uint8_t* data = nullptr;
    int64_t pitch = 0;
    uint64_t size = 0;
    Pool* pool = nullptr;      // buffers of a sink return there
    void* mem_user = nullptr;  // custom allocator's user data
    void (*on_release)(void*, uint64_t, void*) = nullptr;  // wrapped memory
    void* on_release_user = nullptr;
    bool has_chunk = false;
    double chunk_exposure = 0;
    View view() const { return View{data, pitch, type}; }
};
IC4_IMAGEBUFFER* buffer_ref(IC4_IMAGEBUFFER* b);
API void ic4_imagebuffer_unref(IC4_IMAGEBUFFER* b);

// Buffer pool of one sink: free and output queues, custom allocator, lifetime beyond the sink.
struct Pool {
    std::mutex m;
    IC4_ALLOCATOR_CALLBACKS alloc{};
    IC4_IMAGE_TYPE type{};
    bool has_type = false;
    std::deque<IC4_IMAGEBUFFER*> free_q, out_q;  // out_q holds one reference per buffer
    size_t total = 0;       // buffers alive (queued or handed out)
    size_t free_limit = 0;  // returned buffers beyond this many free ones are freed; 0 = keep all
    bool sink_alive = true;

    explicit Pool(const IC4_ALLOCATOR_CALLBACKS& a) : alloc(a) {}
    void set_type(const IC4_IMAGE_TYPE& t);          // drops queued buffers of another type
    bool add(size_t n, size_t max_total);            // allocates and queues free buffers
    IC4_IMAGEBUFFER* take(size_t max_total, bool allocate);  // refs 1; null when none
    void recycle(IC4_IMAGEBUFFER* b);                // last reference gone
    void close();                                    // the sink is destroyed
private:
    IC4_IMAGEBUFFER* make();
    void destroy(IC4_IMAGEBUFFER* b);
};

// ---- features (props.cpp) ----
struct Feature {
    std::string name;
    int type = 0;
    std::string unit;
    int inc_mode = INC_NONE, repr = 0, notation = 0;
    int64_t precision = 0;
    double dmin = 0, dmax = 0, dinc = 0, d = 0;
    int64_t imin = 0, imax = 0, iinc = 1, i = 0;            // integer; enum entry value; bool 0/1
    std::vector<std::pair<std::string, int64_t>> entries;  // enumeration
    std::string s;                                          // string value
    size_t maxlen = 0;
    std::vector<uint8_t> reg;                               // register value (fixed size)
    bool ro = false;
};

struct IC4_PROPMAP;
struct SavedValue { std::string name, group, value; };

// A set of features with one mutex; the camera and the video writer derive from it.
struct Model {
    std::mutex m;
    bool valid = true;  // false once the device is closed
    std::vector<Feature> f;
    virtual ~Model() = default;
    int find(const std::string& name) const;
    virtual bool available(int) { return true; }
    virtual bool locked(int) { return false; }
    virtual bool entry_available(int, size_t) { return true; }
    virtual bool read_float(int idx, const IC4_PROPMAP*, double& v) { v = f[idx].d; return true; }
    virtual void write_float(int idx, double v) { f[idx].d = v; }
    virtual void changed(int) {}
    virtual void execute(int) {}
    virtual void save(std::vector<SavedValue>& out);
    virtual bool load(const SavedValue& v);  // applies one saved value
    virtual bool group_ok(int, const std::string& group) { return group.empty(); }
};

IC4_PROPMAP* make_propmap(std::shared_ptr<Model> model);
bool check_float(const Feature& f, double& v);  // validates and rounds to the increment grid
std::string serialize_model(Model& model, bool with_identity);  // caller holds model.m
struct StateDoc { std::string model, serial; bool has_device = false; std::vector<SavedValue> values; };
bool parse_state(const std::string& text, StateDoc& doc);  // ParseError on malformed documents
bool check_state(Model& model, const StateDoc& doc);       // ParseError when values don't parse
bool apply_state(Model& model, const StateDoc& doc);       // caller holds model.m

// ---- the simulated camera (props.cpp features, stream.cpp sensor) ----
enum {
    F_PIXELFORMAT, F_WIDTH, F_HEIGHT, F_FRAMERATE, F_GAIN, F_GAINAUTO, F_EXPMODE, F_EXPSELECTOR,
    F_EXPOSURE, F_EXPAUTO, F_TRIGSELECTOR, F_TRIGMODE, F_TRIGSOURCE, F_TRIGSOFTWARE, F_USERID,
    F_CHUNKMODE, F_CHUNKEXPOSURE, F_USERDATA, F_TEMPERATURE, F_ROOT,
};
extern const char* const CAMERA_MODEL;
extern const char* const CAMERA_SERIAL;

struct Camera : Model {
    double exposure[5] = {10000, 10000, 10000, 10000, 10000};  // Common, then the four groups
    bool streaming = false;    // setup..stop: Width/Height/PixelFormat locked
    bool acquiring = false;    // frames are produced
    bool stop = false;
    int pending_triggers = 0;
    std::condition_variable cv;  // used with m
    Camera();
    bool available(int idx) override;
    bool locked(int idx) override;
    bool entry_available(int idx, size_t e) override;
    bool read_float(int idx, const IC4_PROPMAP* map, double& v) override;
    void write_float(int idx, double v) override;
    void changed(int idx) override;
    void execute(int idx) override;
    void save(std::vector<SavedValue>& out) override;
    bool load(const SavedValue& v) override;
    bool group_ok(int idx, const std::string& group) override;
};
