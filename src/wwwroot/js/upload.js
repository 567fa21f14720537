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

    // ---- Hashes: incremental MD5 and SHA-1 hashers of hash-wasm (lib/hash-wasm) ----------------
    // HashType values of the C# enum: 1 = Md5, 2 = Sha1.
    const newHasher = (hashType) => (hashType === 2 ? hashwasm.createSHA1() : hashwasm.createMD5());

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
                const whole = await newHasher(hashType);
                const blocks = [];
                let block = blockSize ? await newHasher(hashType) : null;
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
                            block = await newHasher(hashType);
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
