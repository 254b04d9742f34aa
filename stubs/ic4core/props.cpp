// Stand-in for the native camera core library (libic4core): the simulated IMX900 camera's
// features, property maps, properties, property lists and (de)serialization of feature values.
// There is no GenICam XML, no feature tree beyond the one `Root` category, no enumeration-entry,
// category or boolean property functions (nothing imports them) and no feature callbacks.
#include <algorithm>
#include <charconv>
#include <chrono>
#include <cmath>
#include <cstring>

#include "core.h"  // last: everything after it is hidden unless exported with API

const char* const CAMERA_MODEL = "IMX900 Simulator";
const char* const CAMERA_SERIAL = "90000001";

struct IC4_PROPMAP {
    std::atomic<int> refs{1};
    std::shared_ptr<Model> model;
    IC4_IMAGEBUFFER* chunk = nullptr;  // buffer connected by ic4_propmap_connect_chunkdata (guarded by model->m)
};
struct IC4_PROPERTY {
    std::atomic<int> refs{1};
    IC4_PROPMAP* map;  // keeps its map (and through it the chunk buffer) alive
    int idx;
};
struct IC4_PROPERTY_LIST {
    std::atomic<int> refs{1};
    std::vector<IC4_PROPERTY*> items;
};

static const char* const GROUPS[] = {"Common", "EvenRowEvenColumn", "EvenRowOddColumn", "OddRowEvenColumn", "OddRowOddColumn"};

// ---------------------------------------------------------------- number text (locale independent)
static std::string fmt_double(double v, int precision = -1) {
    char buf[64];
    auto r = precision < 0 ? std::to_chars(buf, buf + sizeof buf, v)
                           : std::to_chars(buf, buf + sizeof buf, v, std::chars_format::fixed, precision);
    return std::string(buf, r.ptr);
}

static bool parse_double(const std::string& s, double& v) {
    const char* b = s.c_str();
    if (*b == '+') ++b;
    auto r = std::from_chars(b, s.c_str() + s.size(), v);
    return r.ec == std::errc() && r.ptr == s.c_str() + s.size() && std::isfinite(v);
}

static bool parse_int(const std::string& s, int64_t& v) {
    const char* b = s.c_str();
    if (*b == '+') ++b;
    auto r = std::from_chars(b, s.c_str() + s.size(), v);
    return r.ec == std::errc() && r.ptr == s.c_str() + s.size() && !s.empty();
}

static bool parse_bool(const std::string& s, bool& v) {
    if (s == "true" || s == "True" || s == "1") return v = true, true;
    if (s == "false" || s == "False" || s == "0") return v = false, true;
    return false;
}

static std::string to_hex(const std::vector<uint8_t>& bytes) {
    static const char* digits = "0123456789ABCDEF";
    std::string s;
    for (uint8_t b : bytes) { s += digits[b >> 4]; s += digits[b & 15]; }
    return s;
}

static bool from_hex(const std::string& s, std::vector<uint8_t>& out) {
    if (s.size() % 2) return false;
    out.clear();
    for (size_t k = 0; k < s.size(); k += 2) {
        uint8_t byte = 0;
        auto r = std::from_chars(s.data() + k, s.data() + k + 2, byte, 16);
        if (r.ec != std::errc() || r.ptr != s.data() + k + 2) return false;
        out.push_back(byte);
    }
    return true;
}

// ---------------------------------------------------------------- generic feature access (model.m held)
int Model::find(const std::string& name) const {
    for (size_t k = 0; k < f.size(); ++k)
        if (f[k].name == name) return (int)k;
    return -1;
}

static bool writable(Model& m, int idx) {
    const Feature& f = m.f[idx];
    if (f.ro) return fail(E_ACCESS_DENIED, f.name + " is read-only");
    if (!m.available(idx)) return fail(E_ACCESS_DENIED, f.name + " is not available");
    if (m.locked(idx)) return fail(E_ACCESS_DENIED, f.name + " is locked");
    return true;
}

bool check_float(const Feature& f, double& v) {
    if (!std::isfinite(v) || v < f.dmin || v > f.dmax)
        return fail(E_VALUE_ERROR, f.name + ": value " + fmt_double(v) + " out of range [" + fmt_double(f.dmin) + ", " + fmt_double(f.dmax) + "]");
    if (f.inc_mode == INC_INCREMENT && f.dinc > 0) {
        double n = std::round((v - f.dmin) / f.dinc), q = 1.0 / f.dinc;
        if (f.dmin + n * f.dinc > f.dmax) n -= 1;
        v = std::fabs(q - std::round(q)) < 1e-9 ? f.dmin + n / std::round(q) : f.dmin + n * f.dinc;
    }
    return true;
}

static bool get_int(Model& m, int idx, int64_t& v) {
    const Feature& f = m.f[idx];
    if (f.type != T_INTEGER && f.type != T_ENUM && f.type != T_BOOL) return fail(E_TYPE_MISMATCH, f.name + " has no integer value");
    v = f.i;
    return true;
}

static bool get_float(Model& m, int idx, const IC4_PROPMAP* map, double& v) {
    const Feature& f = m.f[idx];
    if (f.type == T_INTEGER) return v = (double)f.i, true;
    if (f.type != T_FLOAT) return fail(E_TYPE_MISMATCH, f.name + " is not a float");
    return m.read_float(idx, map, v);
}

static bool set_float(Model& m, int idx, double v);

static bool set_int(Model& m, int idx, int64_t v) {
    Feature& f = m.f[idx];
    if (f.type == T_FLOAT) return set_float(m, idx, (double)v);
    if (f.type != T_INTEGER && f.type != T_ENUM && f.type != T_BOOL) return fail(E_TYPE_MISMATCH, f.name + " has no integer value");
    if (!writable(m, idx)) return false;
    if (f.type == T_INTEGER && (v < f.imin || v > f.imax || (v - f.imin) % f.iinc != 0))
        return fail(E_VALUE_ERROR, f.name + ": " + std::to_string(v) + " is not in [" + std::to_string(f.imin) + ", " +
                                       std::to_string(f.imax) + "] with increment " + std::to_string(f.iinc));
    if (f.type == T_ENUM) {
        size_t e = 0;
        while (e < f.entries.size() && f.entries[e].second != v) ++e;
        if (e == f.entries.size()) return fail(E_VALUE_ERROR, f.name + ": no entry with value " + std::to_string(v));
        if (!m.entry_available(idx, e)) return fail(E_ACCESS_DENIED, f.name + ": entry " + f.entries[e].first + " is not available");
    }
    int64_t old = f.i;
    f.i = f.type == T_BOOL ? (v != 0) : v;
    if (f.i != old) m.changed(idx);
    return true;
}

static bool set_float(Model& m, int idx, double v) {
    Feature& f = m.f[idx];
    if (f.type == T_INTEGER) {
        if (v != std::floor(v) || std::fabs(v) > 9e18) return fail(E_VALUE_ERROR, f.name + " takes whole numbers");
        return set_int(m, idx, (int64_t)v);
    }
    if (f.type != T_FLOAT) return fail(E_TYPE_MISMATCH, f.name + " is not a float");
    if (!writable(m, idx) || !check_float(f, v)) return false;
    m.write_float(idx, v);
    m.changed(idx);
    return true;
}

static bool get_string(Model& m, int idx, const IC4_PROPMAP* map, std::string& s) {
    const Feature& f = m.f[idx];
    double d;
    switch (f.type) {
    case T_INTEGER: s = std::to_string(f.i); return true;
    case T_FLOAT: return get_float(m, idx, map, d) ? (s = fmt_double(d, (int)f.precision), true) : false;
    case T_BOOL: s = f.i ? "true" : "false"; return true;
    case T_STRING: s = f.s; return true;
    case T_ENUM:
        for (auto& e : f.entries)
            if (e.second == f.i) return s = e.first, true;
        return fail(E_INTERNAL, f.name + " has no current entry");
    default: return fail(E_TYPE_MISMATCH, f.name + " has no string value");
    }
}

static bool set_string(Model& m, int idx, const std::string& s) {
    Feature& f = m.f[idx];
    int64_t i;
    double d;
    bool b;
    switch (f.type) {
    case T_INTEGER: return parse_int(s, i) ? set_int(m, idx, i) : fail(E_VALUE_ERROR, f.name + ": '" + s + "' is not an integer");
    case T_FLOAT: return parse_double(s, d) ? set_float(m, idx, d) : fail(E_VALUE_ERROR, f.name + ": '" + s + "' is not a number");
    case T_BOOL: return parse_bool(s, b) ? set_int(m, idx, b) : fail(E_VALUE_ERROR, f.name + ": '" + s + "' is not a boolean");
    case T_ENUM:
        for (auto& e : f.entries)
            if (e.first == s) return set_int(m, idx, e.second);
        return fail(E_VALUE_ERROR, f.name + " has no entry '" + s + "'");
    case T_STRING:
        if (!writable(m, idx)) return false;
        if (s.size() > f.maxlen) return fail(E_VALUE_ERROR, f.name + ": string longer than " + std::to_string(f.maxlen) + " bytes");
        f.s = s;
        m.changed(idx);
        return true;
    default: return fail(E_TYPE_MISMATCH, f.name + " has no string value");
    }
}

static bool set_register(Model& m, int idx, const uint8_t* data, size_t len) {
    Feature& f = m.f[idx];
    if (!writable(m, idx)) return false;
    if (len != f.reg.size()) return fail(E_INVALID_PARAM, f.name + ": register size is " + std::to_string(f.reg.size()));
    f.reg.assign(data, data + len);
    m.changed(idx);
    return true;
}

static bool is_value(const Feature& f) {
    return f.type == T_INTEGER || f.type == T_FLOAT || f.type == T_ENUM || f.type == T_BOOL || f.type == T_STRING || f.type == T_REGISTER;
}

void Model::save(std::vector<SavedValue>& out) {
    for (size_t k = 0; k < f.size(); ++k) {
        if (!is_value(f[k]) || f[k].ro) continue;
        std::string s;
        if (f[k].type == T_REGISTER) s = to_hex(f[k].reg);
        else if (f[k].type == T_FLOAT) s = fmt_double(f[k].d);
        else get_string(*this, (int)k, nullptr, s);
        out.push_back({f[k].name, "", s});
    }
}

bool Model::load(const SavedValue& v) {
    int idx = find(v.name);
    if (f[idx].type != T_REGISTER) return set_string(*this, idx, v.value);
    std::vector<uint8_t> bytes;
    from_hex(v.value, bytes);
    return set_register(*this, idx, bytes.data(), bytes.size());
}

// ---------------------------------------------------------------- the simulated camera's features
static Feature& add(Model& m, const char* name, int type, const char* unit = "") {
    m.f.emplace_back();
    Feature& f = m.f.back();
    f.name = name;
    f.type = type;
    f.unit = unit;
    return f;
}

static Feature& add_float(Model& m, const char* name, const char* unit, double mn, double mx, double inc, double def, int prec) {
    Feature& f = add(m, name, T_FLOAT, unit);
    f.dmin = mn, f.dmax = mx, f.dinc = inc, f.d = def, f.precision = prec;
    f.inc_mode = inc > 0 ? INC_INCREMENT : INC_NONE;
    return f;
}

static Feature& add_int(Model& m, const char* name, const char* unit, int64_t mn, int64_t mx, int64_t inc, int64_t def) {
    Feature& f = add(m, name, T_INTEGER, unit);
    f.imin = mn, f.imax = mx, f.iinc = inc, f.i = def, f.inc_mode = INC_INCREMENT;
    return f;
}

static Feature& add_enum(Model& m, const char* name, std::vector<std::pair<std::string, int64_t>> entries) {
    Feature& f = add(m, name, T_ENUM);
    f.entries = std::move(entries);
    f.i = f.entries[0].second;
    return f;
}

Camera::Camera() {  // order = F_* constants = ic4_propmap_get_all order = safe order for applying saved values
    add_enum(*this, "PixelFormat", {{"Mono8", PF_MONO8}, {"Mono16", PF_MONO16}});
    add_int(*this, "Width", "", 16, 2064, 16, 2064);
    add_int(*this, "Height", "", 16, 1552, 2, 1552);
    add_float(*this, "AcquisitionFrameRate", "Hz", 1, 60, 0, 15, 2);
    add_float(*this, "Gain", "dB", 0, 48, 0.1, 0, 1);
    add_enum(*this, "GainAuto", {{"Off", 0}, {"Continuous", 1}});
    add_enum(*this, "ExposureTimeMode", {{"Common", 0}, {"Individual", 1}});
    add_enum(*this, "ExposureTimeSelector", {{GROUPS[0], 0}, {GROUPS[1], 1}, {GROUPS[2], 2}, {GROUPS[3], 3}, {GROUPS[4], 4}});
    add_float(*this, "ExposureTime", "\xC2\xB5s", 20, 1000000, 1, 10000, 0).repr = 1;  // logarithmic
    add_enum(*this, "ExposureAuto", {{"Off", 0}, {"Continuous", 1}});
    add_enum(*this, "TriggerSelector", {{"FrameStart", 0}});
    add_enum(*this, "TriggerMode", {{"Off", 0}, {"On", 1}});
    add_enum(*this, "TriggerSource", {{"Software", 0}, {"Line1", 1}});
    add(*this, "TriggerSoftware", T_COMMAND);
    add(*this, "DeviceUserID", T_STRING).maxlen = 16;
    add(*this, "ChunkModeActive", T_BOOL);
    Feature& chunk = add_float(*this, "ChunkExposureTime", "\xC2\xB5s", 20, 1000000, 0, 0, 0);
    chunk.ro = true, chunk.repr = 1;
    add(*this, "DeviceUserData", T_REGISTER).reg.assign(16, 0);
    add_float(*this, "DeviceTemperature", "C", -40, 125, 0, 40, 1).ro = true;
    add(*this, "Root", T_CATEGORY);
}

bool Camera::available(int idx) { return idx != F_TRIGSOFTWARE || f[F_TRIGSOURCE].i == 0; }

bool Camera::locked(int idx) {
    switch (idx) {
    case F_PIXELFORMAT: case F_WIDTH: case F_HEIGHT: return streaming;
    case F_GAIN: return f[F_GAINAUTO].i == 1;
    case F_EXPOSURE: return f[F_EXPAUTO].i == 1;
    default: return false;
    }
}

bool Camera::entry_available(int idx, size_t e) {
    if (idx != F_EXPSELECTOR) return true;
    return f[F_EXPMODE].i == 0 ? e == 0 : e != 0;
}

bool Camera::read_float(int idx, const IC4_PROPMAP* map, double& v) {
    if (idx == F_EXPOSURE) return v = exposure[f[F_EXPSELECTOR].i], true;
    if (idx == F_TEMPERATURE) {
        static const auto t0 = std::chrono::steady_clock::now();
        double t = std::chrono::duration<double>(std::chrono::steady_clock::now() - t0).count();
        return v = std::round((40.0 + (streaming ? 3.0 : 0.0) + 0.5 * std::sin(t / 30.0)) * 10) / 10, true;
    }
    if (idx == F_CHUNKEXPOSURE) {
        if (!map || !map->chunk) return fail(E_CHUNK_NOT_CONNECTED, "no buffer connected for chunk data");
        if (!map->chunk->has_chunk) return fail(E_CHUNK_NOT_CONNECTED, "the connected buffer carries no chunk data");
        return v = map->chunk->chunk_exposure, true;
    }
    return Model::read_float(idx, map, v);
}

void Camera::write_float(int idx, double v) {
    if (idx == F_EXPOSURE) exposure[f[F_EXPSELECTOR].i] = v;
    else Model::write_float(idx, v);
}

void Camera::changed(int idx) {
    if (idx == F_EXPMODE) f[F_EXPSELECTOR].i = f[F_EXPMODE].i == 0 ? 0 : 1;
    cv.notify_all();  // the stream thread re-reads trigger mode and frame rate
}

void Camera::execute(int idx) {
    if (idx == F_TRIGSOFTWARE && acquiring && f[F_TRIGMODE].i == 1 && f[F_TRIGSOURCE].i == 0) {
        ++pending_triggers;
        cv.notify_all();
    }
}

void Camera::save(std::vector<SavedValue>& out) {
    Model::save(out);
    for (auto it = out.begin(); it != out.end(); ++it)
        if (it->name == "ExposureTime") {
            it = out.erase(it);
            for (int g = 0; g < 5; ++g) it = out.insert(it, {"ExposureTime", GROUPS[g], fmt_double(exposure[g])}) + 1;
            break;
        }
}

bool Camera::group_ok(int idx, const std::string& group) {
    if (group.empty()) return true;
    return idx == F_EXPOSURE && std::find(std::begin(GROUPS), std::end(GROUPS), group) != std::end(GROUPS);
}

bool Camera::load(const SavedValue& v) {
    if (v.name != "ExposureTime" || v.group.empty()) return Model::load(v);
    double d = 0;
    parse_double(v.value, d);
    if (!writable(*this, F_EXPOSURE) || !check_float(f[F_EXPOSURE], d)) return false;
    exposure[std::find(std::begin(GROUPS), std::end(GROUPS), v.group) - std::begin(GROUPS)] = d;
    return true;
}

// ---------------------------------------------------------------- serialization
static std::string xml_escape(const std::string& s) {
    std::string o;
    for (char c : s) {
        if (c == '<') o += "&lt;";
        else if (c == '>') o += "&gt;";
        else if (c == '&') o += "&amp;";
        else if (c == '"') o += "&quot;";
        else o += c;
    }
    return o;
}

static bool xml_unescape(const std::string& s, std::string& o) {
    static const char* const names[][2] = {{"&lt;", "<"}, {"&gt;", ">"}, {"&amp;", "&"}, {"&quot;", "\""}, {"&apos;", "'"}};
    o.clear();
    for (size_t k = 0; k < s.size();) {
        if (s[k] != '&') { o += s[k++]; continue; }
        bool known = false;
        for (auto& n : names)
            if (s.compare(k, std::strlen(n[0]), n[0]) == 0) { o += n[1]; k += std::strlen(n[0]); known = true; break; }
        if (!known) return false;
    }
    return true;
}

std::string serialize_model(Model& m, bool with_identity) {
    std::vector<SavedValue> values;
    m.save(values);
    std::string doc = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<ic4-state version=\"1\">\n";
    if (with_identity)
        doc += std::string("  <device model=\"") + xml_escape(CAMERA_MODEL) + "\" serial=\"" + xml_escape(CAMERA_SERIAL) + "\"/>\n";
    for (auto& v : values) {
        doc += "  <value name=\"" + xml_escape(v.name) + "\"";
        if (!v.group.empty()) doc += " group=\"" + xml_escape(v.group) + "\"";
        doc += ">" + xml_escape(v.value) + "</value>\n";
    }
    return doc + "</ic4-state>\n";
}

// Small strict reader for the documents written above.
struct XmlTag {
    std::string name;
    std::vector<std::pair<std::string, std::string>> attrs;
    bool closing = false, empty = false;
    const std::string* attr(const char* n) const {
        for (auto& a : attrs)
            if (a.first == n) return &a.second;
        return nullptr;
    }
};

static void skip_ws(const std::string& s, size_t& p) {
    while (p < s.size() && (s[p] == ' ' || s[p] == '\t' || s[p] == '\r' || s[p] == '\n')) ++p;
}

static bool read_tag(const std::string& s, size_t& p, XmlTag& tag) {
    skip_ws(s, p);
    while (s.compare(p, 2, "<?") == 0 || s.compare(p, 4, "<!--") == 0) {  // declaration, comments
        size_t e = s.find(s[p + 1] == '?' ? "?>" : "-->", p);
        if (e == std::string::npos) return false;
        p = e + (s[p + 1] == '?' ? 2 : 3);
        skip_ws(s, p);
    }
    if (p >= s.size() || s[p] != '<') return false;
    size_t e = s.find('>', p);
    if (e == std::string::npos) return false;
    std::string in = s.substr(p + 1, e - p - 1);
    p = e + 1;
    tag = XmlTag();
    if (!in.empty() && in[0] == '/') { tag.closing = true; in.erase(0, 1); }
    if (!in.empty() && in.back() == '/') { tag.empty = true; in.pop_back(); }
    size_t q = 0;
    while (q < in.size() && in[q] != ' ' && in[q] != '\t' && in[q] != '\n' && in[q] != '\r') tag.name += in[q++];
    while (true) {
        skip_ws(in, q);
        if (q >= in.size()) break;
        size_t eq = in.find('=', q);
        if (eq == std::string::npos || eq + 1 >= in.size() || in[eq + 1] != '"') return false;
        size_t end = in.find('"', eq + 2);
        if (end == std::string::npos) return false;
        std::string value;
        if (!xml_unescape(in.substr(eq + 2, end - eq - 2), value)) return false;
        tag.attrs.push_back({in.substr(q, eq - q), value});
        q = end + 1;
    }
    return !tag.name.empty() && !(tag.closing && (tag.empty || !tag.attrs.empty()));
}

bool parse_state(const std::string& s, StateDoc& doc) {
    doc = StateDoc();
    size_t p = 0;
    XmlTag t;
    const std::string* version;
    if (!read_tag(s, p, t) || t.name != "ic4-state" || t.closing || t.empty || !(version = t.attr("version")) || *version != "1")
        return fail(E_PARSE, "not a state document");
    while (true) {
        if (!read_tag(s, p, t)) return fail(E_PARSE, "malformed state document");
        if (t.closing && t.name == "ic4-state") break;
        if (t.name == "device" && t.empty && t.attr("model") && t.attr("serial") && !doc.has_device) {
            doc.has_device = true;
            doc.model = *t.attr("model");
            doc.serial = *t.attr("serial");
            continue;
        }
        if (t.name != "value" || t.closing || t.empty || !t.attr("name")) return fail(E_PARSE, "unexpected element <" + t.name + ">");
        SavedValue v{*t.attr("name"), t.attr("group") ? *t.attr("group") : "", ""};
        size_t e = s.find('<', p);
        if (e == std::string::npos || !xml_unescape(s.substr(p, e - p), v.value)) return fail(E_PARSE, "malformed value");
        p = e;
        if (!read_tag(s, p, t) || !t.closing || t.name != "value") return fail(E_PARSE, "unterminated <value>");
        doc.values.push_back(v);
    }
    skip_ws(s, p);
    if (p != s.size()) return fail(E_PARSE, "text after the state document");
    return true;
}

bool check_state(Model& m, const StateDoc& doc) {
    for (auto& v : doc.values) {
        int idx = m.find(v.name);
        if (idx < 0) continue;  // unknown features are skipped
        const Feature& f = m.f[idx];
        int64_t i;
        double d;
        bool b;
        std::vector<uint8_t> bytes;
        bool ok = m.group_ok(idx, v.group);
        switch (f.type) {
        case T_INTEGER: ok = ok && parse_int(v.value, i); break;
        case T_FLOAT: ok = ok && parse_double(v.value, d); break;
        case T_BOOL: ok = ok && parse_bool(v.value, b); break;
        case T_STRING: break;
        case T_REGISTER: ok = ok && from_hex(v.value, bytes); break;
        case T_ENUM: ok = ok && std::any_of(f.entries.begin(), f.entries.end(), [&](auto& e) { return e.first == v.value; }); break;
        default: ok = false;
        }
        if (!ok) return fail(E_PARSE, "bad saved value for " + v.name + ": '" + v.value + "'");
    }
    return true;
}

bool apply_state(Model& m, const StateDoc& doc) {
    std::vector<const SavedValue*> order;
    for (auto& v : doc.values)
        if (m.find(v.name) >= 0) order.push_back(&v);
    std::stable_sort(order.begin(), order.end(), [&](auto a, auto b) { return m.find(a->name) < m.find(b->name); });
    int first_code = E_OK;
    std::string first_message;
    for (auto* v : order) {
        if (m.load(*v) || first_code != E_OK) continue;
        last_error(first_code, first_message);
    }
    return first_code == E_OK ? true : fail(first_code, first_message);
}

// ---------------------------------------------------------------- handles
IC4_PROPMAP* make_propmap(std::shared_ptr<Model> model) {
    auto* map = new IC4_PROPMAP;
    map->model = std::move(model);
    return map;
}

// Locks the model behind a map; fails when the device is gone.
static Model* lock_map(IC4_PROPMAP* map, std::unique_lock<std::mutex>& l) {
    if (!lib_ready()) return nullptr;
    if (!map) return fail(E_INVALID_PARAM, "map is NULL"), nullptr;
    l = std::unique_lock<std::mutex>(map->model->m);
    if (!map->model->valid) return fail(E_DEVICE_INVALID, "the device was closed"), nullptr;
    return map->model.get();
}

static int lookup(Model* m, const char* name, int type = 0) {
    if (!name) return fail(E_INVALID_PARAM, "name is NULL"), -1;
    int idx = m->find(name);
    if (idx < 0) return fail(E_FEATURE_NOT_FOUND, std::string("feature not found: ") + name), -1;
    if (type && m->f[idx].type != type) return fail(E_TYPE_MISMATCH, std::string(name) + " has another type"), -1;
    return idx;
}

static Model* lock_prop(IC4_PROPERTY* p, int type, std::unique_lock<std::mutex>& l) {
    if (!p) return lib_ready() ? fail(E_INVALID_PARAM, "property is NULL"), nullptr : nullptr;
    Model* m = lock_map(p->map, l);
    if (m && type && m->f[p->idx].type != type) return fail(E_TYPE_MISMATCH, m->f[p->idx].name + " has another type"), nullptr;
    return m;
}

static bool done(bool ok) {
    if (ok) set_ok();
    return ok;
}

static void map_unref(IC4_PROPMAP* map) {
    if (!map || map->refs.fetch_sub(1) != 1) return;
    if (map->chunk) ic4_imagebuffer_unref(map->chunk);
    delete map;
}

static IC4_PROPERTY* make_prop(IC4_PROPMAP* map, int idx) {
    map->refs.fetch_add(1);
    auto* p = new IC4_PROPERTY;
    p->map = map;
    p->idx = idx;
    return p;
}

#define PROP(type, bad)                              \
    std::unique_lock<std::mutex> l;                  \
    Model* m = lock_prop(p, type, l);                \
    if (!m) return bad;                              \
    Feature& f = m->f[p->idx];                       \
    (void)f

#define MAP(bad)                                     \
    std::unique_lock<std::mutex> l;                  \
    Model* m = lock_map(map, l);                     \
    if (!m) return bad

// ---------------------------------------------------------------- properties
API void ic4_prop_unref(IC4_PROPERTY* p) {
    GUARD();
    set_ok();
    if (!p || p->refs.fetch_sub(1) != 1) return;
    map_unref(p->map);
    delete p;
}

API int ic4_prop_get_type(IC4_PROPERTY* p) { PROP(0, 0); set_ok(); return f.type; }
API bool ic4_prop_is_available(IC4_PROPERTY* p) { PROP(0, false); set_ok(); return m->available(p->idx); }
API bool ic4_prop_is_locked(IC4_PROPERTY* p) { PROP(0, false); set_ok(); return m->locked(p->idx); }
API bool ic4_prop_is_readonly(IC4_PROPERTY* p) { PROP(0, false); set_ok(); return f.ro; }

API void ic4_proplist_unref(IC4_PROPERTY_LIST* list) {
    GUARD();
    set_ok();
    if (!list || list->refs.fetch_sub(1) != 1) return;
    for (auto* p : list->items) ic4_prop_unref(p);
    delete list;
}

API bool ic4_proplist_size(IC4_PROPERTY_LIST* list, uint64_t* size) {
    GUARD(false);
    NEED(list && size, false);
    *size = list->items.size();
    return done(true);
}

API bool ic4_proplist_at(IC4_PROPERTY_LIST* list, uint64_t index, IC4_PROPERTY** prop) {
    GUARD(false);
    NEED(list && prop, false);
    if (index >= list->items.size()) return fail(E_INVALID_PARAM, "index out of range");
    *prop = list->items[index];
    (*prop)->refs.fetch_add(1);
    return done(true);
}

// integer
API bool ic4_prop_integer_get_value(IC4_PROPERTY* p, int64_t* v) { NEED(v, false); PROP(T_INTEGER, false); *v = f.i; return done(true); }
API bool ic4_prop_integer_set_value(IC4_PROPERTY* p, int64_t v) { PROP(T_INTEGER, false); return done(set_int(*m, p->idx, v)); }
API bool ic4_prop_integer_get_min(IC4_PROPERTY* p, int64_t* v) { NEED(v, false); PROP(T_INTEGER, false); *v = f.imin; return done(true); }
API bool ic4_prop_integer_get_max(IC4_PROPERTY* p, int64_t* v) { NEED(v, false); PROP(T_INTEGER, false); *v = f.imax; return done(true); }
API bool ic4_prop_integer_get_inc(IC4_PROPERTY* p, int64_t* v) { NEED(v, false); PROP(T_INTEGER, false); *v = f.iinc; return done(true); }
API int ic4_prop_integer_get_inc_mode(IC4_PROPERTY* p) { PROP(T_INTEGER, -1); set_ok(); return f.inc_mode; }
API int ic4_prop_integer_get_representation(IC4_PROPERTY* p) { PROP(T_INTEGER, -1); set_ok(); return f.repr; }
API const char* ic4_prop_integer_get_unit(IC4_PROPERTY* p) { PROP(T_INTEGER, nullptr); set_ok(); return f.unit.c_str(); }
API bool ic4_prop_integer_get_valid_value_set(IC4_PROPERTY* p, int64_t*, uint64_t* count) {
    NEED(count, false);
    PROP(T_INTEGER, false);
    *count = 0;  // no feature here uses a value set
    return done(true);
}

// float
API bool ic4_prop_float_get_value(IC4_PROPERTY* p, double* v) { NEED(v, false); PROP(T_FLOAT, false); return done(get_float(*m, p->idx, p->map, *v)); }
API bool ic4_prop_float_set_value(IC4_PROPERTY* p, double v) { PROP(T_FLOAT, false); return done(set_float(*m, p->idx, v)); }
API bool ic4_prop_float_get_min(IC4_PROPERTY* p, double* v) { NEED(v, false); PROP(T_FLOAT, false); *v = f.dmin; return done(true); }
API bool ic4_prop_float_get_max(IC4_PROPERTY* p, double* v) { NEED(v, false); PROP(T_FLOAT, false); *v = f.dmax; return done(true); }
API bool ic4_prop_float_get_inc(IC4_PROPERTY* p, double* v) {
    NEED(v, false);
    PROP(T_FLOAT, false);
    if (f.inc_mode != INC_INCREMENT) return fail(E_NOT_IMPLEMENTED, f.name + " has no increment");
    *v = f.dinc;
    return done(true);
}
API int ic4_prop_float_get_inc_mode(IC4_PROPERTY* p) { PROP(T_FLOAT, -1); set_ok(); return f.inc_mode; }
API int ic4_prop_float_get_representation(IC4_PROPERTY* p) { PROP(T_FLOAT, -1); set_ok(); return f.repr; }
API int ic4_prop_float_get_display_notation(IC4_PROPERTY* p) { PROP(T_FLOAT, -1); set_ok(); return f.notation; }
API int64_t ic4_prop_float_get_display_precision(IC4_PROPERTY* p) { PROP(T_FLOAT, -1); set_ok(); return f.precision; }
API const char* ic4_prop_float_get_unit(IC4_PROPERTY* p) { PROP(T_FLOAT, nullptr); set_ok(); return f.unit.c_str(); }
API bool ic4_prop_float_get_valid_value_set(IC4_PROPERTY* p, double*, uint64_t* count) {
    NEED(count, false);
    PROP(T_FLOAT, false);
    *count = 0;  // no feature here uses a value set
    return done(true);
}

// string: lengths include the terminating NUL
static bool copy_out(const std::string& s, char* buffer, uint64_t* length) {
    NEED(length, false);
    uint64_t need = s.size() + 1;
    if (!buffer || *length < need) {
        *length = need;
        return fail(E_BUFFER_TOO_SMALL, "buffer too small, " + std::to_string(need) + " bytes needed");
    }
    std::memcpy(buffer, s.c_str(), need);
    *length = need;
    return done(true);
}

API bool ic4_prop_string_get_value(IC4_PROPERTY* p, char* buffer, uint64_t* length) { PROP(T_STRING, false); return copy_out(f.s, buffer, length); }
API bool ic4_prop_string_set_value(IC4_PROPERTY* p, const char* buffer, uint64_t length) {
    NEED(buffer, false);
    PROP(T_STRING, false);
    return done(set_string(*m, p->idx, std::string(buffer, strnlen(buffer, length))));
}
API bool ic4_prop_string_get_max_len(IC4_PROPERTY* p, uint64_t* v) { NEED(v, false); PROP(T_STRING, false); *v = f.maxlen; return done(true); }

// register
API bool ic4_prop_register_get_size(IC4_PROPERTY* p, uint64_t* v) { NEED(v, false); PROP(T_REGISTER, false); *v = f.reg.size(); return done(true); }
API bool ic4_prop_register_get_value(IC4_PROPERTY* p, void* buffer, uint64_t length) {
    NEED(buffer, false);
    PROP(T_REGISTER, false);
    if (length != f.reg.size()) return fail(E_INVALID_PARAM, f.name + ": register size is " + std::to_string(f.reg.size()));
    std::memcpy(buffer, f.reg.data(), length);
    return done(true);
}
API bool ic4_prop_register_set_value(IC4_PROPERTY* p, const void* buffer, uint64_t length) {
    NEED(buffer, false);
    PROP(T_REGISTER, false);
    return done(set_register(*m, p->idx, (const uint8_t*)buffer, length));
}

// ---------------------------------------------------------------- property maps
API void ic4_propmap_unref(IC4_PROPMAP* map) {
    GUARD();
    set_ok();
    map_unref(map);
}

API bool ic4_propmap_execute_command(IC4_PROPMAP* map, const char* name) {
    MAP(false);
    int idx = lookup(m, name, T_COMMAND);
    if (idx < 0) return false;
    if (!m->available(idx)) return fail(E_ACCESS_DENIED, m->f[idx].name + " is not available");
    m->execute(idx);
    return done(true);
}

API bool ic4_propmap_get_value_int64(IC4_PROPMAP* map, const char* name, int64_t* v) {
    NEED(v, false);
    MAP(false);
    int idx = lookup(m, name);
    return idx >= 0 && done(get_int(*m, idx, *v));
}

API bool ic4_propmap_get_value_double(IC4_PROPMAP* map, const char* name, double* v) {
    NEED(v, false);
    MAP(false);
    int idx = lookup(m, name);
    return idx >= 0 && done(get_float(*m, idx, map, *v));
}

API bool ic4_propmap_get_value_bool(IC4_PROPMAP* map, const char* name, bool* v) {
    NEED(v, false);
    MAP(false);
    int idx = lookup(m, name, T_BOOL);
    if (idx < 0) return false;
    *v = m->f[idx].i != 0;
    return done(true);
}

API bool ic4_propmap_get_value_string(IC4_PROPMAP* map, const char* name, char* buffer, uint64_t* length) {
    MAP(false);
    int idx = lookup(m, name);
    std::string s;
    return idx >= 0 && get_string(*m, idx, map, s) && copy_out(s, buffer, length);
}

API bool ic4_propmap_set_value_int64(IC4_PROPMAP* map, const char* name, int64_t v) {
    MAP(false);
    int idx = lookup(m, name);
    return idx >= 0 && done(set_int(*m, idx, v));
}

API bool ic4_propmap_set_value_double(IC4_PROPMAP* map, const char* name, double v) {
    MAP(false);
    int idx = lookup(m, name);
    return idx >= 0 && done(set_float(*m, idx, v));
}

API bool ic4_propmap_set_value_bool(IC4_PROPMAP* map, const char* name, bool v) {
    MAP(false);
    int idx = lookup(m, name, T_BOOL);
    return idx >= 0 && done(set_int(*m, idx, v));
}

API bool ic4_propmap_set_value_string(IC4_PROPMAP* map, const char* name, const char* v) {
    NEED(v, false);
    MAP(false);
    int idx = lookup(m, name);
    return idx >= 0 && done(set_string(*m, idx, v));
}

static bool set_limit(IC4_PROPMAP* map, const char* name, bool maximum) {
    MAP(false);
    int idx = lookup(m, name);
    if (idx < 0) return false;
    const Feature& f = m->f[idx];
    if (f.type == T_INTEGER) return done(set_int(*m, idx, maximum ? f.imax - (f.imax - f.imin) % f.iinc : f.imin));
    if (f.type == T_FLOAT) return done(set_float(*m, idx, maximum ? f.dmax : f.dmin));
    return fail(E_TYPE_MISMATCH, f.name + " is not numeric");
}

API bool ic4_propmap_set_value_minimum(IC4_PROPMAP* map, const char* name) { return set_limit(map, name, false); }
API bool ic4_propmap_set_value_maximum(IC4_PROPMAP* map, const char* name) { return set_limit(map, name, true); }

static bool find(IC4_PROPMAP* map, const char* name, int type, IC4_PROPERTY** prop) {
    NEED(prop, false);
    MAP(false);
    int idx = lookup(m, name, type);
    if (idx < 0) return false;
    *prop = make_prop(map, idx);
    return done(true);
}

API bool ic4_propmap_find(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, 0, prop); }
API bool ic4_propmap_find_command(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_COMMAND, prop); }
API bool ic4_propmap_find_integer(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_INTEGER, prop); }
API bool ic4_propmap_find_float(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_FLOAT, prop); }
API bool ic4_propmap_find_boolean(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_BOOL, prop); }
API bool ic4_propmap_find_enumeration(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_ENUM, prop); }
API bool ic4_propmap_find_string(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_STRING, prop); }
API bool ic4_propmap_find_register(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_REGISTER, prop); }
API bool ic4_propmap_find_category(IC4_PROPMAP* map, const char* name, IC4_PROPERTY** prop) { return find(map, name, T_CATEGORY, prop); }

API bool ic4_propmap_get_all(IC4_PROPMAP* map, IC4_PROPERTY_LIST** list) {
    NEED(list, false);
    MAP(false);
    auto* out = new IC4_PROPERTY_LIST;
    for (size_t k = 0; k < m->f.size(); ++k)
        if (m->f[k].type != T_CATEGORY) out->items.push_back(make_prop(map, (int)k));
    *list = out;
    return done(true);
}

API bool ic4_propmap_connect_chunkdata(IC4_PROPMAP* map, IC4_IMAGEBUFFER* buffer) {
    IC4_IMAGEBUFFER* old;
    {
        MAP(false);
        old = map->chunk;
        map->chunk = buffer ? buffer_ref(buffer) : nullptr;
    }
    if (old) ic4_imagebuffer_unref(old);
    return done(true);
}

static bool serialize(IC4_PROPMAP* map, std::string& doc) {
    MAP(false);
    doc = serialize_model(*m, false);
    return true;
}

static bool deserialize(IC4_PROPMAP* map, const std::string& text) {
    StateDoc doc;
    if (!lib_ready() || !parse_state(text, doc)) return false;
    MAP(false);
    return done(check_state(*m, doc) && apply_state(*m, doc));
}

API bool ic4_propmap_serialize_to_memory(IC4_PROPMAP* map, void* (*alloc)(uint64_t), void** data, uint64_t* size) {
    NEED(alloc && data && size, false);
    std::string doc;
    return serialize(map, doc) && copy_to_allocator(doc, alloc, data, size);
}

API bool ic4_propmap_deserialize_from_memory(IC4_PROPMAP* map, const void* data, uint64_t size) {
    NEED(data || !size, false);
    return deserialize(map, std::string((const char*)data, size));
}

API bool ic4_propmap_serialize_to_file_x(IC4_PROPMAP* map, const char* path) {
    std::string doc;
    return serialize(map, doc) && done(write_file(path, doc));
}

API bool ic4_propmap_deserialize_from_file_x(IC4_PROPMAP* map, const char* path) {
    std::string text;
    return lib_ready() && read_file(path, text) && deserialize(map, text);
}
