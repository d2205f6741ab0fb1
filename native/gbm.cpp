// GBM: the project's native voxel workpiece. The milling head carves voxels out of a solid block;
// every chunk whose surface changed is meshed again (greedy quads) and reported to the C# side.
//
// Storage: chunks of 62 voxels a side, held as 64^3 with one voxel of border on each side (a copy
// of the neighbours' voxels, empty outside the workpiece). One 64-bit word a row of voxels along x
// (bit lx), rows indexed [lz * 64 + ly]: 32 KiB a chunk. Local index l is voxel chunkPos*62 + l - 1;
// 1..62 are the chunk's own voxels. Only the face neighbours' border rows are kept up to date (the
// edges and corners of the border are never read).
//
// A chunk is Whole (never touched, no memory: every voxel inside the workpiece is solid), Held
// (memory) or Empty (freed). It is allocated when it is carved or when a neighbour's cut uncovers
// one of its voxels.
//
// Reporting rule: a chunk owns the faces of its own solid voxels; a face is visible when the voxel
// beyond it is empty or outside the workpiece. A chunk is reported whenever its set of faces
// changed, be it by its own voxels removed or by a neighbour's voxel removed beside one of its solid
// voxels: its first mesh is New (the C# side then drops the solid box that stood for it), later ones
// Update. A chunk emptied is Del when it had a mesh, and DelSolid when it was still whole (never
// meshed) before this update.
#include "gbm.h"

#include <algorithm>
#include <cmath>
#include <memory>
#include <unordered_map>
#include <vector>

namespace {

constexpr int      N        = 62;                       // voxels a chunk side
constexpr int      S        = 64;                       // with the border
constexpr uint64_t Interior = 0x7FFFFFFFFFFFFFFEull;    // bits 1..62: the chunk's own voxels
constexpr uint64_t Bit(int i) { return 1ull << i; }

enum class State : uint8_t { Whole, Held, Empty };

struct Chunk {
    State                       state  = State::Whole;
    bool                        meshed = false;
    bool                        dirty  = false;
    std::unique_ptr<uint64_t[]> rows;
    uint64_t                    nQuads = 0, nVerts = 0, nTrias = 0;

    uint64_t& Row(int ly, int lz) { return rows[lz * S + ly]; }
};

struct MeshBuffer {
    std::vector<float> vertices;
    std::vector<int>   triangles;
    uint64_t           nQuads = 0;
};

class Workpiece {
  public:
    explicit Workpiece(const GBM_WorkpieceProperties& p)
        : _n(p.nVoxel), _mPerVoxel(p.mPerVoxel), _combine(p.combineVertices != 0) {
        _nChunks = {(_n.x + N - 1) / N, (_n.y + N - 1) / N, (_n.z + N - 1) / N};
        _chunks.resize((size_t)_nChunks.x * _nChunks.y * _nChunks.z);
    }

    void InitHead(int n, const int* radii) { _radii.assign(radii, radii + n); }

    int Update(const GBM_Int3& bc, GBM_ApiUpdate** updates, double* removedVolumeM3) {
        DisposeResults();
        uint64_t removed = Carve(bc);

        // Records sorted by chunk id; the buffers are reserved up front so their data stays put.
        std::sort(_dirty.begin(), _dirty.end());
        if (_meshes.size() < _dirty.size())
            _meshes.resize(_dirty.size());
        for (int id : _dirty) {
            Chunk& c = _chunks[id];
            c.dirty  = false;
            Forget(c);
            GBM_ApiUpdate r{id, c.meshed ? GBM_Update : GBM_New, 0, 0, nullptr, nullptr};
            if (IsEmpty(c)) {
                r.type = c.meshed ? GBM_Del : GBM_DelSolid;
                c.rows.reset();
                c.state = State::Empty;
                _held--;
            } else {
                MeshBuffer& m = _meshes[_nMeshes++];
                Mesh(id, m);
                c.meshed = true;
                c.nQuads = m.nQuads;
                c.nVerts = m.vertices.size() / 3;
                c.nTrias = m.triangles.size() / 3;
                _nQuads += c.nQuads; _nVerts += c.nVerts; _nTrias += c.nTrias;
                r.nVertices  = (int)c.nVerts;
                r.nTriangles = (int)c.nTrias;
                r.vertices   = m.vertices.data();
                r.triangles  = m.triangles.data();
            }
            _records.push_back(r);
        }
        _dirty.clear();

        *updates         = _records.empty() ? nullptr : _records.data();
        *removedVolumeM3 = (double)removed * _mPerVoxel * _mPerVoxel * _mPerVoxel;
        return (int)_records.size();
    }

    /// The buffers keep their capacity for the next batch.
    void DisposeResults() {
        _records.clear();
        _nMeshes = 0;
    }

    void Stats(GBM_WorkpieceStats* s) const {
        *s = {_held * S * S * sizeof(uint64_t), _held, _nQuads, _nVerts, _nTrias};
    }

  private:
    GBM_Int3                   _n, _nChunks;
    float                      _mPerVoxel;
    bool                       _combine;
    std::vector<int>           _radii;
    std::vector<Chunk>         _chunks;
    std::vector<int>           _dirty;
    uint64_t                   _held = 0, _nQuads = 0, _nVerts = 0, _nTrias = 0;
    std::vector<GBM_ApiUpdate> _records;
    std::vector<MeshBuffer>    _meshes;
    size_t                     _nMeshes = 0;
    std::vector<uint64_t>      _slices = std::vector<uint64_t>(S * S);

    int Id(int kx, int ky, int kz) const { return (kz * _nChunks.y + ky) * _nChunks.x + kx; }

    /// The chunk's first voxel in the workpiece.
    void Origin(int id, int o[3]) const {
        o[0] = id % _nChunks.x * N;
        o[1] = id / _nChunks.x % _nChunks.y * N;
        o[2] = id / (_nChunks.x * _nChunks.y) * N;
    }

    bool Inside(int kx, int ky, int kz) const {
        return kx >= 0 && ky >= 0 && kz >= 0 && kx < _nChunks.x && ky < _nChunks.y && kz < _nChunks.z;
    }

    /// Whether voxel (x, y, z) of the workpiece is solid; outside it nothing is.
    bool Solid(int x, int y, int z) {
        if (x < 0 || y < 0 || z < 0 || x >= _n.x || y >= _n.y || z >= _n.z)
            return false;
        Chunk& c = _chunks[Id(x / N, y / N, z / N)];
        if (c.state != State::Held)
            return c.state == State::Whole;
        return (c.Row(y % N + 1, z % N + 1) >> (x % N + 1)) & 1;
    }

    /// Gives a Whole chunk its memory: own voxels inside the workpiece solid, border rows read from
    /// the neighbours.
    void Allocate(int id) {
        Chunk& c = _chunks[id];
        c.rows   = std::make_unique<uint64_t[]>(S * S);
        c.state  = State::Held;
        _held++;
        int o[3];
        Origin(id, o);
        const int ox = o[0], oy = o[1], oz = o[2];
        const int ex = std::min(N, _n.x - ox), ey = std::min(N, _n.y - oy), ez = std::min(N, _n.z - oz);
        const uint64_t own = (~0ull >> (63 - ex)) & ~1ull;   // bits 1..ex
        for (int lz = 0; lz < S; lz++) {
            for (int ly = 0; ly < S; ly++) {
                const bool by = ly == 0 || ly == S - 1, bz = lz == 0 || lz == S - 1;
                const int  gy = oy + ly - 1, gz = oz + lz - 1;
                uint64_t   w  = 0;
                if (by != bz) {
                    // a border row beside a face: the neighbour's voxels
                    for (int lx = 1; lx <= N; lx++)
                        if (Solid(ox + lx - 1, gy, gz)) w |= Bit(lx);
                } else if (!by && ly <= ey && lz <= ez) {
                    // an own row: solid, with the neighbours' voxels at both ends
                    w = own | (Solid(ox - 1, gy, gz) ? Bit(0) : 0) | (Solid(ox + N, gy, gz) ? Bit(S - 1) : 0);
                }
                c.Row(ly, lz) = w;
            }
        }
    }

    void MarkDirty(int id) {
        if (_chunks[id].dirty) return;
        _chunks[id].dirty = true;
        _dirty.push_back(id);
    }

    /// Removes the head's voxels: per layer y, per row z the disc (x-cx)^2 + (z-cz)^2 < r^2 is one
    /// run of x. Returns the number of solid voxels removed.
    uint64_t Carve(const GBM_Int3& bc) {
        uint64_t removed = 0;
        for (int l = 0; l < (int)_radii.size(); l++) {
            const int     y = bc.y + l;
            const int64_t r = _radii[l];
            if (y < 0 || y >= _n.y || r <= 0) continue;
            for (int64_t dz = 1 - r; dz < r; dz++) {
                const int64_t z = bc.z + dz;
                if (z < 0 || z >= _n.z) continue;
                // h: the largest dx with dx^2 < r^2 - dz^2
                const int64_t rest = r * r - dz * dz;
                int64_t       h    = (int64_t)std::sqrt((double)(rest - 1));
                while (h * h >= rest) h--;
                while ((h + 1) * (h + 1) < rest) h++;
                const int64_t x0 = std::max<int64_t>(0, bc.x - h), x1 = std::min<int64_t>(_n.x - 1, bc.x + h);
                for (int64_t kx = x0 / N; x0 <= x1 && kx <= x1 / N; kx++) {
                    const int a = (int)(std::max(x0, kx * N) - kx * N + 1);
                    const int b = (int)(std::min(x1, kx * N + N - 1) - kx * N + 1);
                    removed += CarveRow((int)kx, y / N, (int)z / N, y % N + 1, (int)z % N + 1,
                                        (~0ull >> (63 - b)) & (~0ull << a));
                }
            }
        }
        return removed;
    }

    /// Clears the voxels `mask` of row (ly, lz) of chunk (kx, ky, kz) and the copies of those in the
    /// neighbours' borders.
    int CarveRow(int kx, int ky, int kz, int ly, int lz, uint64_t mask) {
        const int id = Id(kx, ky, kz);
        Chunk&    c  = _chunks[id];
        if (c.state == State::Empty) return 0;
        if (c.state == State::Whole) Allocate(id);
        const uint64_t removed = c.Row(ly, lz) & mask;
        if (removed == 0) return 0;
        c.Row(ly, lz) &= ~removed;
        MarkDirty(id);
        if (removed & Bit(1))     Uncover(kx - 1, ky, kz, ly, lz, Bit(S - 1), ly, lz, Bit(S - 2));
        if (removed & Bit(N))     Uncover(kx + 1, ky, kz, ly, lz, Bit(0), ly, lz, Bit(1));
        if (ly == 1)              Uncover(kx, ky - 1, kz, S - 1, lz, removed, S - 2, lz, removed);
        if (ly == N)              Uncover(kx, ky + 1, kz, 0, lz, removed, 1, lz, removed);
        if (lz == 1)              Uncover(kx, ky, kz - 1, ly, S - 1, removed, ly, S - 2, removed);
        if (lz == N)              Uncover(kx, ky, kz + 1, ly, 0, removed, ly, 1, removed);
        return __builtin_popcountll(removed);
    }

    /// Border voxels `bits` of row (ly, lz) of a neighbour were removed: clear them there; its surface
    /// changed when a solid voxel of its own lies beside them (voxels `adj` of row (aly, alz)).
    void Uncover(int kx, int ky, int kz, int ly, int lz, uint64_t bits, int aly, int alz, uint64_t adj) {
        if (!Inside(kx, ky, kz)) return;
        const int id = Id(kx, ky, kz);
        Chunk&    c  = _chunks[id];
        if (c.state == State::Empty) return;
        if (c.state == State::Whole)
            Allocate(id);   // reads the removed voxels as empty already
        else
            c.Row(ly, lz) &= ~bits;
        if (c.Row(aly, alz) & adj) MarkDirty(id);
    }

    bool IsEmpty(Chunk& c) {
        for (int lz = 1; lz <= N; lz++)
            for (int ly = 1; ly <= N; ly++)
                if (c.Row(ly, lz) & Interior) return false;
        return true;
    }

    /// Takes a chunk's current mesh out of the statistics.
    void Forget(Chunk& c) {
        _nQuads -= c.nQuads; _nVerts -= c.nVerts; _nTrias -= c.nTrias;
        c.nQuads = c.nVerts = c.nTrias = 0;
    }

    /// Greedy mesh of a chunk's visible faces. Per direction (-x, +x, -y, +y, -z, +z) the face bits
    /// are gathered into slices across the normal (rows v, bits u); each slice is covered by
    /// rectangles: the first run of a row, grown over the following rows that hold all of it.
    void Mesh(int id, MeshBuffer& m) {
        Chunk& c = _chunks[id];
        m.vertices.clear();
        m.triangles.clear();
        m.nQuads = 0;
        int o[3];
        Origin(id, o);
        std::unordered_map<int, int> shared;

        // Index of a corner given in voxels from the chunk's origin.
        auto vertex = [&](const int p[3]) {
            const int key = (p[0] * (N + 1) + p[1]) * (N + 1) + p[2];
            if (_combine) {
                auto it = shared.find(key);
                if (it != shared.end()) return it->second;
            }
            const int index = (int)(m.vertices.size() / 3);
            for (int i = 0; i < 3; i++)
                m.vertices.push_back((float)((double)(o[i] + p[i]) * _mPerVoxel));
            if (_combine) shared.emplace(key, index);
            return index;
        };

        for (int dir = 0; dir < 6; dir++) {
            const int  axis = dir / 2;
            const bool pos  = dir & 1;
            // (u, v) axes of the slices: x faces (y, z), y faces (x, z), z faces (x, y).
            const int u = axis == 0 ? 1 : 0, v = axis == 2 ? 1 : 2;
            // Triangles a, b, c with b - a along u and c - b along v have Cross(b - a, c - a) along
            // +axis for x and z faces, along -axis for y faces; flip where that is not outward.
            const bool flip = (axis == 1) == pos;

            std::fill(_slices.begin(), _slices.end(), 0);
            for (int lz = 1; lz <= N; lz++) {
                for (int ly = 1; ly <= N; ly++) {
                    const uint64_t w = c.Row(ly, lz), s = w & Interior;
                    if (!s) continue;
                    uint64_t f;
                    if (axis == 0)      f = s & ~(pos ? w >> 1 : w << 1);
                    else if (axis == 1) f = s & ~c.Row(pos ? ly + 1 : ly - 1, lz);
                    else                f = s & ~c.Row(ly, pos ? lz + 1 : lz - 1);
                    if (axis == 0) {
                        for (; f; f &= f - 1)
                            _slices[__builtin_ctzll(f) * S + lz] |= Bit(ly);
                    } else if (axis == 1) {
                        _slices[ly * S + lz] = f;
                    } else {
                        _slices[lz * S + ly] = f;
                    }
                }
            }

            for (int slice = 1; slice <= N; slice++) {
                uint64_t* rows = &_slices[slice * S];
                for (int v0 = 1; v0 <= N; v0++) {
                    while (rows[v0]) {
                        const int      u0  = __builtin_ctzll(rows[v0]);
                        const int      len = __builtin_ctzll(~(rows[v0] >> u0));
                        const uint64_t run = (~0ull >> (64 - len)) << u0;
                        int            v1  = v0 + 1;
                        for (; v1 <= N && (rows[v1] & run) == run; v1++)
                            rows[v1] &= ~run;
                        rows[v0] &= ~run;

                        // corners a (u0, v0), b (u1, v0), c (u1, v1), d (u0, v1) in voxels from the origin
                        int p[4][3];
                        const int us[4] = {u0 - 1, u0 + len - 1, u0 + len - 1, u0 - 1};
                        const int vs[4] = {v0 - 1, v0 - 1, v1 - 1, v1 - 1};
                        int       q[4];
                        for (int k = 0; k < 4; k++) {
                            p[k][axis] = slice - 1 + (pos ? 1 : 0);
                            p[k][u]    = us[k];
                            p[k][v]    = vs[k];
                            q[k]       = vertex(p[k]);
                        }
                        const int t[6] = {q[0], q[1], q[2], q[0], q[2], q[3]};
                        const int f[6] = {q[0], q[2], q[1], q[0], q[3], q[2]};
                        m.triangles.insert(m.triangles.end(), flip ? f : t, (flip ? f : t) + 6);
                        m.nQuads++;
                    }
                }
            }
        }
    }
};

}  // namespace

GBM_API const char* GBM_GetVersionInfo() { return "GBM 1.0.0"; }

GBM_API void* GBM_NewWorkpiece(const GBM_WorkpieceProperties* properties) {
    return new Workpiece(*properties);
}

GBM_API void GBM_InitMillingHead(void* handle, int n, const int* radii) {
    static_cast<Workpiece*>(handle)->InitHead(n, radii);
}

GBM_API int GBM_UpdateMillingHeadPosition(void* handle, GBM_Int3 bottomCtr, GBM_ApiUpdate** updates,
                                          double* removedVolumeM3) {
    return static_cast<Workpiece*>(handle)->Update(bottomCtr, updates, removedVolumeM3);
}

GBM_API void GBM_DisposeRenderResults(void* handle) { static_cast<Workpiece*>(handle)->DisposeResults(); }

GBM_API void GBM_GetStats(void* handle, GBM_WorkpieceStats* stats) {
    static_cast<Workpiece*>(handle)->Stats(stats);
}

GBM_API void GBM_DisposeWorkpiece(void* handle) { delete static_cast<Workpiece*>(handle); }
