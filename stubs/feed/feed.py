#!/usr/bin/env python3
"""Stand-in for the assistant's update servers and usage endpoint, for running on this machine.

It signs, with the project's own key (feed_private.pem here), a release notice, a module list and
a data manifest for the packages put in one folder, in the envelopes that AppUpdateService,
GameModuleUpdates and DataUpdateService verify ({"payload": base64 JSON, "signature": base64
RSA PKCS#1 v1.5 SHA-256}), and serves them on 127.0.0.1 with Python's http.server at the paths the
three services request. It accepts the anonymous usage reports (POST /assistant-data/usage) and
appends them to usage.log in the served folder.

The packages folder may hold:
  astral-assistant-X.Y.Z-win-x64.zip   app packages; the highest version is announced
                                       (notes.txt, if present, becomes the release notes)
  NAME.bundle + NAME.module.json       a patched bundle and its ModuleDescriptor fields (the
                                       patched hash and length are filled in from the bundle)
  *.json.gz                            recommendation data; the newest file is announced

Usage: python3 stubs/feed/feed.py --packages DIR [--port 8088] [--key stubs/feed/feed_private.pem]
Then point a service's feed at http://127.0.0.1:PORT/assistant-data/app-release.json,
.../modules-ui2.json or .../recommendation-manifest.json.
"""
import argparse, base64, datetime, glob, gzip, hashlib, http.server, json, os, re, shutil, subprocess, tempfile

HERE = os.path.dirname(os.path.abspath(__file__))


def sign(payload, key):
    """openssl's RSA signature over SHA-256 is PKCS#1 v1.5, the padding the services check."""
    signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=payload, capture_output=True, check=True).stdout
    return json.dumps({"payload": base64.b64encode(payload).decode(), "signature": base64.b64encode(signature).decode()}).encode()


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def now():
    return datetime.datetime.now(datetime.timezone.utc).isoformat()


def publish(packages, served, key):
    data_dir, downloads = os.path.join(served, "assistant-data"), os.path.join(served, "downloads")
    os.makedirs(data_dir, exist_ok=True)
    os.makedirs(downloads, exist_ok=True)

    releases = [(tuple(int(p) for p in m.group(1).split(".")), path) for path in glob.glob(os.path.join(packages, "astral-assistant-*-win-x64.zip"))
                if (m := re.fullmatch(r"astral-assistant-(\d+\.\d+\.\d+)-win-x64\.zip", os.path.basename(path)))]
    if releases:
        version, path = max(releases)
        archive = open(path, "rb").read()
        notes_file = os.path.join(packages, "notes.txt")
        notes = open(notes_file, encoding="utf-8").read().strip() if os.path.exists(notes_file) else ""
        release = {"format": "astral-assistant-app-v1", "version": ".".join(map(str, version)), "file": os.path.basename(path),
                   "sha256": sha256(archive), "bytes": len(archive), "notes": notes, "updaterProtocol": 1, "publishedUtc": now()}
        shutil.copyfile(path, os.path.join(downloads, os.path.basename(path)))
        open(os.path.join(data_dir, "app-release.json"), "wb").write(sign(json.dumps(release, ensure_ascii=False).encode(), key))

    modules = []
    for descriptor_file in sorted(glob.glob(os.path.join(packages, "*.module.json"))):
        bundle = open(descriptor_file[:-len(".module.json")] + ".bundle", "rb").read()
        descriptor = json.load(open(descriptor_file, encoding="utf-8"))
        descriptor.update(patchedBundleSha256=sha256(bundle).upper(), patchedBytes=len(bundle))
        packed = gzip.compress(bundle, mtime=0)
        name = "module-%s.bundle.gz" % sha256(packed)
        open(os.path.join(data_dir, name), "wb").write(packed)
        modules.append({"descriptor": descriptor, "file": name, "sha256": sha256(packed), "bytes": len(packed)})
    if modules:
        listing = {"format": "astral-assistant-modules-v1", "publishedUtc": now(), "modules": modules}
        open(os.path.join(data_dir, "modules-ui2.json"), "wb").write(sign(json.dumps(listing, ensure_ascii=False).encode(), key))

    datasets = sorted(glob.glob(os.path.join(packages, "*.json.gz")), key=os.path.getmtime)
    if datasets:
        packed = open(datasets[-1], "rb").read()
        snapshot = json.loads(gzip.decompress(packed))["sourceSnapshot"]
        name = "recommendation-%s.json.gz" % sha256(packed)
        open(os.path.join(data_dir, name), "wb").write(packed)
        # The publisher writes revision and sha256 in upper-case hex; dataFile keeps the lower-case name.
        manifest = {"format": "astral-assistant-data-v1", "revision": sha256(packed).upper(), "publishedUtc": now(), "dataFile": name,
                    "sha256": sha256(packed).upper(), "bytes": len(packed), "snapshot": snapshot}
        open(os.path.join(data_dir, "recommendation-manifest.json"), "wb").write(sign(json.dumps(manifest).encode(), key))
    return len(releases), len(modules), len(datasets)


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--packages", required=True)
    parser.add_argument("--port", type=int, default=8088)
    parser.add_argument("--key", default=os.path.join(HERE, "feed_private.pem"))
    args = parser.parse_args()
    served = tempfile.mkdtemp(prefix="astral-feed-")
    counts = publish(args.packages, served, args.key)

    class Handler(http.server.SimpleHTTPRequestHandler):
        def __init__(self, *a, **k):
            super().__init__(*a, directory=served, **k)

        def do_POST(self):
            if self.path != "/assistant-data/usage":
                self.send_error(404)
                return
            body = self.rfile.read(min(int(self.headers.get("Content-Length", 0)), 4096))
            json.loads(body)
            with open(os.path.join(served, "usage.log"), "ab") as log:
                log.write(body + b"\n")
            self.send_response(204)
            self.end_headers()

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("serving %s on http://127.0.0.1:%d/ (releases %d, modules %d, data packages %d)" % ((served, server.server_address[1]) + counts), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
