#!/usr/bin/env python3
"""Stand-in for the game's update server.

Builds a sample release into a folder (latest.json, the game stand-in, a chunked data file and two
small files, with sizes and SHA-256 computed from the files) and serves it with nginx on
127.0.0.1:PORT, which answers Range requests with 206. --version2 builds the next release instead
(64 KiB of the data file changed, data/legacy.txt dropped); --launcher-exe adds a launcher block
for the self-update.
"""
import argparse
import hashlib
import json
import os
import random
import subprocess

HERE = os.path.dirname(os.path.abspath(__file__))
CHUNKING = {"algo": "cdc-sync-v1", "minSize": 4096, "maxSize": 32768, "mask": 0}


def cdc_chunks(data, spec):
    """Cuts data by the rule UpdateEngine.IndexLocalChunksCdcAsync applies to the installed copy."""
    min_size = max(1024, spec["minSize"])
    max_size = max(min_size * 2, spec["maxSize"])
    mask = spec["mask"] & 0xFF
    chunks, pos = [], 0
    while pos < len(data):
        rest = len(data) - pos
        boundary = rest
        if rest > min_size:
            limit = min(rest, max_size)
            boundary, search = limit, min_size
            while search + 2 < limit:
                sig = data.find(b"Z\xa5", pos + search, pos + limit - 1)
                if sig < 0:
                    break
                if data[sig + 2] & mask == 0:
                    boundary = sig - pos + 3
                    break
                search = sig - pos + 1
        chunks.append({"length": boundary, "sha256": hashlib.sha256(data[pos:pos + boundary]).hexdigest()})
        pos += boundary
    return chunks


def write(root, rel, data):
    path = os.path.join(root, rel)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def entry(rel, data):
    return {"path": rel, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}


def publish(root, rel, data):
    """Writes a file of the release under files/ and returns its manifest entry."""
    write(root, "files/" + rel, data)
    return entry(rel, data)


def build(args):
    root = args.root
    game = os.path.join(root, "files", "BylinnayaSecha.exe")
    if not os.path.exists(game):
        os.makedirs(os.path.dirname(game), exist_ok=True)
        subprocess.run(["mcs", "-out:" + game, os.path.join(HERE, "Game.cs")], check=True)

    with open(game, "rb") as f:
        files = [entry("BylinnayaSecha.exe", f.read())]
    files.append(publish(root, "data/readme.txt", "Былинная сеча: sample release of the update-server stand-in.\n".encode()))
    legacy = os.path.join(root, "files", "data", "legacy.txt")
    if args.version2:
        if os.path.exists(legacy):
            os.remove(legacy)
    else:
        files.append(publish(root, "data/legacy.txt", b"Dropped by the second version.\n"))

    world = bytearray(random.Random(1).randbytes(3 * 1024 * 1024))
    if args.version2:
        world[1536 * 1024:1600 * 1024] = random.Random(2).randbytes(64 * 1024)
    pak = publish(root, "data/world.pak", bytes(world))
    pak["chunking"] = CHUNKING
    pak["chunks"] = cdc_chunks(bytes(world), CHUNKING)
    files.append(pak)

    version = "1.1.0" if args.version2 else "1.0.0"
    manifest = {
        "version": version,
        "simVersion": "sim-" + version,
        "patchNotes": ["Sample release " + version + " of the update-server stand-in",
                       "data/world.pak is chunked for block-delta updates"],
        "windows": {"exe": "BylinnayaSecha.exe", "baseUrl": "files/", "files": files},
    }
    if args.launcher_exe:
        with open(args.launcher_exe, "rb") as f:
            data = f.read()
        write(root, "launcher/BylinaLauncher.exe", data)
        manifest["launcher"] = {"url": "launcher/BylinaLauncher.exe", "sha256": hashlib.sha256(data).hexdigest(),
                                "size": len(data), "version": args.launcher_version}
    write(root, "latest.json", json.dumps(manifest, ensure_ascii=False, indent=2).encode())


def serve(args):
    run = args.root.rstrip("/") + ".nginx"
    os.makedirs(os.path.join(run, "tmp"), exist_ok=True)
    conf = os.path.join(run, "nginx.conf")
    with open(conf, "w") as f:
        f.write(f"""{"user root;" if os.geteuid() == 0 else ""}
daemon off;
worker_processes 1;
pid {run}/nginx.pid;
events {{ worker_connections 64; }}
http {{
    default_type application/octet-stream;
    types {{ application/json json; }}
    access_log {run}/access.log;
    client_body_temp_path {run}/tmp;
    server {{
        listen 127.0.0.1:{args.port};
        root {args.root};
    }}
}}
""")
    print(f"serving {args.root} on http://127.0.0.1:{args.port}/latest.json", flush=True)
    os.execvp("nginx", ["nginx", "-e", "stderr", "-p", run, "-c", conf])


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--root", default="/tmp/bylina-release", help="folder the release is built in and served from")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--version2", action="store_true", help="build the second version of the release")
    parser.add_argument("--launcher-exe", help="launcher exe offered for self-update")
    parser.add_argument("--launcher-version", default="1.3.0")
    args = parser.parse_args()
    args.root = os.path.abspath(args.root)
    build(args)
    serve(args)


if __name__ == "__main__":
    main()
