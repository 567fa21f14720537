// RemoteUploadHelpers: the browser side of RemoteUploadService. Files picked by the user are
// held here per session key; the server pulls their bytes (readData / readDataStream) and asks
// for hashes (computeHash). File System Access handles are kept in IndexedDB so that an upload
// can resume after a reload; the upload list itself is persisted in localStorage.
(function () {
    'use strict';

    const sessions = new Map();
    const PERSIST_KEY = 'clouddrive.remoteUploads';
    const DEVICE_KEY = 'clouddrive.deviceId';
    const DB_NAME = 'clouddrive-upload-handles';
    const STORE = 'handles';
    const HASH_CHUNK = 4 * 1024 * 1024;

    const randomId = (prefix) => prefix + '-' + (window.crypto && crypto.randomUUID
        ? crypto.randomUUID().replace(/-/g, '')
        : Date.now().toString(36) + Math.random().toString(36).slice(2) + Math.random().toString(36).slice(2));

    // ---- Hashes: incremental MD5 and SHA-1 over Uint8Array chunks --------------------------
    class Hasher {
        constructor(h, bigEndian, words) {
            this.h = Int32Array.from(h);
            this.bigEndian = bigEndian;
            this.w = new Int32Array(words);
            this.buf = new Uint8Array(64);
            this.fill = 0;
            this.length = 0;
        }
        update(data) {
            let p = 0;
            this.length += data.length;
            if (this.fill) {
                const n = Math.min(64 - this.fill, data.length);
                this.buf.set(data.subarray(0, n), this.fill);
                this.fill += n;
                p = n;
                if (this.fill < 64) return this;
                this.block(this.buf, 0);
                this.fill = 0;
            }
            for (; p + 64 <= data.length; p += 64) this.block(data, p);
            this.buf.set(data.subarray(p), 0);
            this.fill = data.length - p;
            return this;
        }
        digest() {
            const bits = this.length * 8;
            const pad = new Uint8Array((this.fill < 56 ? 64 : 128) - this.fill);
            const lo = bits % 4294967296;
            const hi = Math.floor(bits / 4294967296);
            const view = new DataView(pad.buffer);
            pad[0] = 0x80;
            if (this.bigEndian) {
                view.setUint32(pad.length - 8, hi);
                view.setUint32(pad.length - 4, lo);
            } else {
                view.setUint32(pad.length - 8, lo, true);
                view.setUint32(pad.length - 4, hi, true);
            }
            this.update(pad);
            let hex = '';
            for (const word of this.h) {
                for (let i = 0; i < 4; i++) {
                    const byte = this.bigEndian ? (word >>> (24 - 8 * i)) & 255 : (word >>> (8 * i)) & 255;
                    hex += (byte < 16 ? '0' : '') + byte.toString(16);
                }
            }
            return hex;
        }
    }

    const MD5_K = Array.from({ length: 64 }, (_, i) => Math.floor(Math.abs(Math.sin(i + 1)) * 4294967296) | 0);
    const MD5_S = [7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21];

    class Md5 extends Hasher {
        constructor() { super([0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476], false, 16); }
        block(b, o) {
            const w = this.w;
            const h = this.h;
            for (let i = 0; i < 16; i++, o += 4) w[i] = b[o] | (b[o + 1] << 8) | (b[o + 2] << 16) | (b[o + 3] << 24);
            let a = h[0], x = h[1], c = h[2], d = h[3];
            for (let i = 0; i < 64; i++) {
                let f, g;
                if (i < 16) { f = (x & c) | (~x & d); g = i; }
                else if (i < 32) { f = (d & x) | (~d & c); g = (5 * i + 1) & 15; }
                else if (i < 48) { f = x ^ c ^ d; g = (3 * i + 5) & 15; }
                else { f = c ^ (x | ~d); g = (7 * i) & 15; }
                const s = MD5_S[((i >> 4) << 2) | (i & 3)];
                const t = (a + f + MD5_K[i] + w[g]) | 0;
                a = d; d = c; c = x;
                x = (x + ((t << s) | (t >>> (32 - s)))) | 0;
            }
            h[0] += a; h[1] += x; h[2] += c; h[3] += d;
        }
    }

    class Sha1 extends Hasher {
        constructor() { super([0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476, 0xc3d2e1f0], true, 80); }
        block(b, o) {
            const w = this.w;
            const h = this.h;
            for (let i = 0; i < 16; i++, o += 4) w[i] = (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
            for (let i = 16; i < 80; i++) {
                const v = w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16];
                w[i] = (v << 1) | (v >>> 31);
            }
            let a = h[0], x = h[1], c = h[2], d = h[3], e = h[4];
            for (let i = 0; i < 80; i++) {
                let f, k;
                if (i < 20) { f = (x & c) | (~x & d); k = 0x5a827999; }
                else if (i < 40) { f = x ^ c ^ d; k = 0x6ed9eba1; }
                else if (i < 60) { f = (x & c) | (x & d) | (c & d); k = 0x8f1bbcdc; }
                else { f = x ^ c ^ d; k = 0xca62c1d6; }
                const t = (((a << 5) | (a >>> 27)) + f + e + k + w[i]) | 0;
                e = d; d = c; c = (x << 30) | (x >>> 2); x = a; a = t;
            }
            h[0] += a; h[1] += x; h[2] += c; h[3] += d; h[4] += e;
        }
    }

    // HashType values of the C# enum: 1 = Md5, 2 = Sha1.
    const newHasher = (hashType) => (hashType === 2 ? new Sha1() : new Md5());

    // ---- IndexedDB store of File System Access handles -----------------------------------------
    function openDb() {
        return new Promise((resolve, reject) => {
            const req = indexedDB.open(DB_NAME, 1);
            req.onupgradeneeded = () => req.result.createObjectStore(STORE);
            req.onsuccess = () => resolve(req.result);
            req.onerror = () => reject(req.error);
        });
    }
    async function withStore(mode, action) {
        const db = await openDb();
        try {
            return await new Promise((resolve, reject) => {
                const tx = db.transaction(STORE, mode);
                const req = action(tx.objectStore(STORE));
                tx.oncomplete = () => resolve(req.result);
                tx.onerror = tx.onabort = () => reject(tx.error);
            });
        } finally {
            db.close();
        }
    }

    const fsaSupported = () => typeof window.showOpenFilePicker === 'function' && window.isSecureContext && !!window.indexedDB;

    function blobOf(key) {
        const blob = sessions.get(key);
        if (!blob) throw new Error('Upload session not found: ' + key);
        return blob;
    }

    async function selectionFromHandle(handle, relativePath) {
        const file = await handle.getFile();
        const sessionKey = randomId('sel');
        sessions.set(sessionKey, file);
        let handleId = null;
        try {
            handleId = randomId('fh');
            await withStore('readwrite', (store) => store.put(handle, handleId));
        } catch (e) {
            handleId = null;
        }
        return { sessionKey, fileName: file.name, size: file.size, relativePath, handleId, hasHandle: !!handleId };
    }

    async function walkDirectory(dir, path, result) {
        let entries = 0;
        for await (const [name, handle] of dir.entries()) {
            entries++;
            if (handle.kind === 'file') result.files.push(await selectionFromHandle(handle, path + '/' + name));
            else await walkDirectory(handle, path + '/' + name, result);
        }
        if (entries === 0) result.emptyDirs.push(path);
    }

    // Fallback picker through a temporary <input type=file>. A dismissed dialog rejects with an
    // AbortError, which the callers treat as a cancel.
    function pickWithInput(directory, multiple) {
        return new Promise((resolve, reject) => {
            const input = document.createElement('input');
            input.type = 'file';
            input.multiple = multiple || directory;
            if (directory) input.webkitdirectory = true;
            input.style.display = 'none';
            input.addEventListener('change', () => {
                const files = Array.from(input.files || []).map((file) => {
                    const sessionKey = randomId('sel');
                    sessions.set(sessionKey, file);
                    return { sessionKey, fileName: file.name, size: file.size, relativePath: file.webkitRelativePath || '', handleId: null, hasHandle: false };
                });
                input.remove();
                resolve({ files, emptyDirs: [] });
            });
            input.addEventListener('cancel', () => {
                input.remove();
                reject(new DOMException('The user aborted a request.', 'AbortError'));
            });
            document.body.appendChild(input);
            input.click();
        });
    }

    window.RemoteUploadHelpers = {
        getDeviceId() {
            let id = localStorage.getItem(DEVICE_KEY);
            if (!id) {
                id = randomId('dev');
                localStorage.setItem(DEVICE_KEY, id);
            }
            return id;
        },
        getPersistedUploads: () => localStorage.getItem(PERSIST_KEY) || '',
        savePersistedUploads: (json) => localStorage.setItem(PERSIST_KEY, json),
        hasSession: (key) => sessions.has(key),

        initializeSessionFromInput(key, inputId, index) {
            const input = document.getElementById(inputId);
            const file = input && input.files ? input.files[index] : null;
            if (!file) throw new Error(`No file ${index} in input ${inputId}`);
            sessions.set(key, file);
        },
        async initializeSessionFromStream(key, streamRef) {
            sessions.set(key, new Blob([await streamRef.arrayBuffer()]));
        },
        // Throws HANDLE_NOT_FOUND when the handle id is unknown and HANDLE_STALE when the file is
        // gone; false when read permission is not (or cannot yet be) granted.
        async restoreSessionFromHandle(key, handleId, requestPermission) {
            if (!fsaSupported()) return false;
            const handle = await withStore('readonly', (store) => store.get(handleId));
            if (!handle) throw new Error('HANDLE_NOT_FOUND');
            let permission = await handle.queryPermission({ mode: 'read' });
            if (permission !== 'granted' && requestPermission) {
                try { permission = await handle.requestPermission({ mode: 'read' }); } catch (e) { return false; }
            }
            if (permission !== 'granted') return false;
            try {
                sessions.set(key, await handle.getFile());
            } catch (e) {
                if (e && (e.name === 'NotFoundError' || e.name === 'NotReadableError')) throw new Error('HANDLE_STALE');
                throw e;
            }
            return true;
        },

        async readData(key, offset, length) {
            const blob = blobOf(key);
            const end = Math.min(blob.size, offset + length);
            const bytes = new Uint8Array(await blob.slice(offset, end).arrayBuffer());
            return { bytes, isLast: end >= blob.size };
        },
        readDataStream(key, offset, length) {
            const blob = blobOf(key);
            return blob.slice(offset, Math.min(blob.size, offset + length));
        },

        // Hashes the whole file (and each blockSize block when given) with MD5 or SHA-1,
        // reporting through ProgressChannel.Report(progress, isFinal, hash, blockHashes).
        async computeHash(key, hashType, blockSize, progress) {
            try {
                const blob = blobOf(key);
                const whole = newHasher(hashType);
                const blocks = [];
                let block = blockSize ? newHasher(hashType) : null;
                let blockFill = 0;
                let lastReport = Date.now();
                for (let offset = 0; offset < blob.size;) {
                    const bytes = new Uint8Array(await blob.slice(offset, offset + HASH_CHUNK).arrayBuffer());
                    whole.update(bytes);
                    for (let p = 0; block && p < bytes.length;) {
                        const n = Math.min(blockSize - blockFill, bytes.length - p);
                        block.update(bytes.subarray(p, p + n));
                        blockFill += n;
                        p += n;
                        if (blockFill === blockSize) {
                            blocks.push(block.digest());
                            block = newHasher(hashType);
                            blockFill = 0;
                        }
                    }
                    offset += bytes.length;
                    if (Date.now() - lastReport > 500 && offset < blob.size) {
                        lastReport = Date.now();
                        await progress.invokeMethodAsync('Report', offset / blob.size, false, null, null);
                    }
                }
                if (block && (blockFill > 0 || blocks.length === 0)) blocks.push(block.digest());
                await progress.invokeMethodAsync('Report', 1, true, whole.digest(), block ? blocks : null);
            } finally {
                progress.dispose();
            }
        },

        cleanupSession: (key) => { sessions.delete(key); },
        async removeHandle(handleId) {
            if (!handleId || !window.indexedDB) return;
            try { await withStore('readwrite', (store) => store.delete(handleId)); } catch (e) { /* already gone */ }
        },

        isFileSystemAccessSupported: () => fsaSupported(),
        triggerFileInput(inputId) {
            const input = document.getElementById(inputId);
            if (!input) return false;
            input.click();
            return true;
        },
        // options: { directory, multiple } (Files) or { multiple, includeDirectories } (upload
        // manager). Returns { files: JsUploadSelection[], emptyDirs: string[] }; relative paths of
        // a folder pick start with the folder's name.
        async openPicker(options) {
            const o = options || {};
            const directory = !!o.directory;
            const multiple = o.multiple !== false;
            if (!fsaSupported()) return pickWithInput(directory, multiple);
            const result = { files: [], emptyDirs: [] };
            if (directory) {
                const dir = await window.showDirectoryPicker({ mode: 'read' });
                await walkDirectory(dir, dir.name, result);
            } else {
                for (const handle of await window.showOpenFilePicker({ multiple })) {
                    result.files.push(await selectionFromHandle(handle, ''));
                }
            }
            return result;
        }
    };

})();
