#!/usr/bin/env python3
"""Stand-in for the cloud drives' web APIs: Google Drive v3, Dropbox API v2, Microsoft Graph
(OneDrive and OneDrive for Business), Box and Yandex.Disk, and their OAuth token endpoints.

MiriTo's cloud destinations send every API and token call here when MIRITO_CLOUD_API names this
server (for example http://127.0.0.1:5080). Files are kept in a folder, one subfolder per provider,
and the calls do the real work: uploads in one piece and in sessions, downloads, deletes and
folder creation. A refresh token of "revoked" is refused, as a provider refuses a withdrawn sign-in.
A refresh token beginning "rotating" is exchanged for a new one on each refresh and is refused from
then on, as Box does (Box's token call has the same path as Dropbox's, so the token says which is meant).

Usage: cloud_api.py <folder> [port]
"""
import base64
import hashlib
import json
import os
import re
import shutil
import sys
import threading
import uuid
from email.parser import BytesParser
from email.policy import default as email_policy
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, unquote, urlsplit

ROOT = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else "cloud-data")
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 5080
SESSIONS = {}
RETIRED = set()
LOCK = threading.Lock()


def local(provider, path):
    """The file behind a provider path; a path that climbs out of the provider's folder is refused."""
    base = os.path.join(ROOT, provider)
    full = os.path.abspath(os.path.join(base, path.strip("/")))
    if full != base and not full.startswith(base + os.sep):
        raise PermissionError(path)
    return full


def to_id(path):
    return "p" + base64.urlsafe_b64encode(path.strip("/").encode()).decode().rstrip("=")


def from_id(item_id, root_id):
    if item_id == root_id:
        return ""
    text = item_id[1:]
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4)).decode()


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    # ---- plumbing -------------------------------------------------------------------------
    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                chunk = self.rfile.read(size + 2)
                if size == 0:
                    return bytes(data)
                data += chunk[:-2]
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def reply(self, status, payload=None, headers=None, raw=None):
        data = raw if raw is not None else (b"" if payload is None else json.dumps(payload).encode())
        self.send_response(status)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        if raw is None and payload is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def base(self):
        return "http://" + self.headers.get("Host", f"127.0.0.1:{PORT}")

    def authorised(self):
        value = self.headers.get("Authorization", "")
        return value.startswith("Bearer stub-") or value.startswith("OAuth stub-")

    def route(self, method):
        url = urlsplit(self.path)
        self.query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        path = url.path
        try:
            if path.endswith("/token") and method == "POST":
                return self.token()
            if path.startswith("/dl/"):
                return self.raw_download(path[4:])
            if path.startswith("/session/"):
                return self.session_put(path[len("/session/"):])
            if not self.authorised():
                return self.reply(401, {"error": "invalid_token"})
            if path.startswith("/upload/drive/v3/") or path.startswith("/drive/v3/"):
                return self.google(method, path)
            if path.startswith("/2/"):
                return self.dropbox(path[3:])
            if path.startswith("/v1.0/me/drive/"):
                return self.graph(method, unquote(path[len("/v1.0/me/drive/"):]))
            if path.startswith("/2.0/") or path.startswith("/api/2.0/"):
                return self.box(method, path.split("2.0/", 1)[1])
            if path.startswith("/v1/disk/resources"):
                return self.yandex(method, path[len("/v1/disk/resources"):])
            self.reply(404, {"error": "no such call: " + path})
        except FileNotFoundError:
            self.reply(404, {"error": "not_found"})
        except PermissionError:
            self.reply(403, {"error": "outside"})

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_DELETE(self):
        self.route("DELETE")

    # ---- OAuth ----------------------------------------------------------------------------
    def token(self):
        form = {k: v[0] for k, v in parse_qs(self.body().decode()).items()}
        secret = form.get("refresh_token") or form.get("code") or ""
        with LOCK:
            refused = not form.get("client_id") or secret in ("", "revoked") or secret in RETIRED
            if not refused and secret.startswith("rotating"):
                RETIRED.add(secret)
                secret = "rotating-" + uuid.uuid4().hex
        if refused:
            return self.reply(400, {"error": "invalid_grant"})
        self.reply(200, {"access_token": "stub-" + uuid.uuid4().hex, "token_type": "bearer",
                         "expires_in": 3600, "refresh_token": secret})

    def raw_download(self, rest):
        provider, _, path = rest.partition("/")
        with open(local(provider, unquote(path)), "rb") as f:
            self.reply(200, raw=f.read(), headers={"Content-Type": "application/octet-stream"})

    def redirect_download(self, provider, path):
        if not os.path.isfile(local(provider, path)):
            raise FileNotFoundError(path)
        self.reply(302, headers={"Location": f"{self.base()}/dl/{provider}/{quote(path.strip('/'))}"})

    # ---- sessions shared by Drive, Graph and the Yandex upload link ------------------------
    def new_session(self, provider, path, total):
        sid = uuid.uuid4().hex
        with LOCK:
            SESSIONS[sid] = {"provider": provider, "path": path, "total": total, "data": bytearray(), "parts": []}
        return sid

    def session_put(self, sid):
        session = SESSIONS.get(sid)
        if session is None:
            return self.reply(404, {"error": "no such session"})
        data = self.body()
        if session["total"] is None:  # a Yandex upload link takes the whole file at once
            write(local(session["provider"], session["path"]), data)
            SESSIONS.pop(sid, None)
            return self.reply(201)
        match = re.match(r"bytes (\d+)-(\d+)/(\d+)", self.headers.get("Content-Range", ""))
        if not match or int(match.group(1)) != len(session["data"]) or len(data) != int(match.group(2)) - int(match.group(1)) + 1:
            return self.reply(400, {"error": "bad range"})
        session["data"] += data
        if len(session["data"]) < session["total"]:
            if session["provider"] == "google":
                return self.reply(308, headers={"Range": f"bytes=0-{len(session['data']) - 1}"})
            return self.reply(202, {"nextExpectedRanges": [f"{len(session['data'])}-"]})
        write(local(session["provider"], session["path"]), bytes(session["data"]))
        SESSIONS.pop(sid, None)
        return self.reply(201, {"id": to_id(session["path"])})

    # ---- Google Drive ---------------------------------------------------------------------
    def google(self, method, path):
        if path.startswith("/upload/drive/v3/files") and method == "POST":
            meta = json.loads(self.body() or b"{}")
            parent = from_id(meta["parents"][0], "root")
            sid = self.new_session("google", parent + "/" + meta["name"], int(self.headers["X-Upload-Content-Length"]))
            return self.reply(200, headers={"Location": f"{self.base()}/session/{sid}"})
        rest = path[len("/drive/v3/files"):].strip("/")
        if not rest and method == "GET":
            q = self.query.get("q", "")
            name = re.search(r"name = '((?:[^'\\]|\\.)*)'", q).group(1)
            name = re.sub(r"\\(.)", r"\1", name)
            parent = from_id(re.search(r"'([^']*)' in parents", q).group(1), "root")
            full = local("google", parent + "/" + name)
            want_folder = "application/vnd.google-apps.folder" in q
            found = os.path.isdir(full) if want_folder else os.path.isfile(full)
            files = [{"id": to_id(parent + "/" + name), "name": name}] if found else []
            return self.reply(200, {"files": files})
        if not rest and method == "POST":
            meta = json.loads(self.body())
            folder = from_id(meta["parents"][0], "root") + "/" + meta["name"]
            os.makedirs(local("google", folder), exist_ok=True)
            return self.reply(200, {"id": to_id(folder)})
        target = local("google", from_id(rest, "root"))
        if method == "DELETE":
            os.remove(target)
            return self.reply(204)
        if method == "GET" and self.query.get("alt") == "media":
            with open(target, "rb") as f:
                return self.reply(200, raw=f.read())
        self.reply(404, {"error": "no such call"})

    # ---- Dropbox --------------------------------------------------------------------------
    def dropbox(self, call):
        arg = json.loads(self.headers.get("Dropbox-API-Arg") or "{}")
        data = self.body()
        missing = {"error_summary": "path_lookup/not_found/.."}
        if call == "files/upload":
            write(local("dropbox", arg["path"]), data)
            return self.reply(200, {"path_display": arg["path"]})
        if call == "files/upload_session/start":
            sid = self.new_session("dropbox", None, None)
            SESSIONS[sid]["data"] += data
            return self.reply(200, {"session_id": sid})
        if call in ("files/upload_session/append_v2", "files/upload_session/finish"):
            session = SESSIONS.get(arg["cursor"]["session_id"])
            if session is None or arg["cursor"]["offset"] != len(session["data"]):
                return self.reply(409, {"error_summary": "incorrect_offset/.."})
            session["data"] += data
            if call.endswith("finish"):
                write(local("dropbox", arg["commit"]["path"]), bytes(session["data"]))
                SESSIONS.pop(arg["cursor"]["session_id"], None)
                return self.reply(200, {"path_display": arg["commit"]["path"]})
            return self.reply(200, raw=b"null")
        if call == "files/download":
            target = local("dropbox", arg["path"])
            if not os.path.isfile(target):
                return self.reply(409, {"error_summary": "path/not_found/.."})
            with open(target, "rb") as f:
                return self.reply(200, raw=f.read())
        path = json.loads(data or b"{}").get("path", "")
        target = local("dropbox", path)
        if call == "files/delete_v2":
            if not os.path.isfile(target):
                return self.reply(409, missing)
            os.remove(target)
            return self.reply(200, {"metadata": {"path_display": path}})
        if call == "files/get_metadata":
            return self.reply(200, {"path_display": path}) if os.path.exists(target) else self.reply(409, missing)
        self.reply(404, {"error": "no such call"})

    # ---- Microsoft Graph ------------------------------------------------------------------
    def graph(self, method, rest):
        match = re.match(r"root:(.*?):(/content|/createUploadSession)?$", rest)
        if not match:
            return self.reply(404, {"error": "no such call"})
        path, action = match.group(1), match.group(2)
        target = local("onedrive", path)
        if action == "/content" and method == "PUT":
            write(target, self.body())
            return self.reply(201, {"id": to_id(path)})
        if action == "/content" and method == "GET":
            return self.redirect_download("onedrive", path)
        if action == "/createUploadSession":
            self.body()
            sid = self.new_session("onedrive", path, -1)
            SESSIONS[sid]["total"] = None
            SESSIONS[sid]["graph"] = True
            return self.reply(200, {"uploadUrl": f"{self.base()}/graph-session/{sid}"})
        if method == "DELETE":
            os.remove(target)
            return self.reply(204)
        if method == "GET" and os.path.isfile(target):
            return self.reply(200, {"name": os.path.basename(target), "size": os.path.getsize(target)})
        self.reply(404, {"error": {"code": "itemNotFound"}})

    # ---- Box ------------------------------------------------------------------------------
    def box(self, method, rest):
        parts = rest.strip("/").split("/")
        if parts[0] == "folders" and len(parts) == 3 and parts[2] == "items":
            folder = local("box", from_id(parts[1], "0"))
            entries = []
            for name in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
                kind = "folder" if os.path.isdir(os.path.join(folder, name)) else "file"
                entries.append({"type": kind, "id": to_id(from_id(parts[1], "0") + "/" + name), "name": name})
            offset, limit = int(self.query.get("offset", 0)), int(self.query.get("limit", 100))
            return self.reply(200, {"entries": entries[offset:offset + limit], "total_count": len(entries)})
        if parts == ["folders"] and method == "POST":
            meta = json.loads(self.body())
            folder = from_id(meta["parent"]["id"], "0") + "/" + meta["name"]
            if os.path.isdir(local("box", folder)):
                return self.reply(409, {"code": "item_name_in_use",
                                        "context_info": {"conflicts": [{"type": "folder", "id": to_id(folder)}]}})
            os.makedirs(local("box", folder))
            return self.reply(201, {"type": "folder", "id": to_id(folder)})
        if parts == ["files", "content"] and method == "POST":
            message = BytesParser(policy=email_policy).parsebytes(
                b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + self.body())
            fields = {p.get_param("name", header="content-disposition"): p.get_payload(decode=True) for p in message.iter_parts()}
            meta = json.loads(fields["attributes"])
            path = from_id(meta["parent"]["id"], "0") + "/" + meta["name"]
            if os.path.exists(local("box", path)):
                return self.reply(409, {"code": "item_name_in_use"})
            write(local("box", path), fields["file"])
            return self.reply(201, {"entries": [{"type": "file", "id": to_id(path)}]})
        if parts == ["files", "upload_sessions"] and method == "POST":
            meta = json.loads(self.body())
            path = from_id(meta["folder_id"], "0") + "/" + meta["file_name"]
            sid = self.new_session("box", path, meta["file_size"])
            return self.reply(201, {"id": sid, "part_size": 8 * 1024 * 1024, "total_parts": -(-meta["file_size"] // (8 * 1024 * 1024))})
        if parts[:2] == ["files", "upload_sessions"] and len(parts) >= 3:
            session = SESSIONS.get(parts[2])
            if session is None:
                return self.reply(404, {"code": "not_found"})
            data = self.body()
            if method == "PUT":
                digest = base64.b64encode(hashlib.sha1(data).digest()).decode()
                match = re.match(r"bytes (\d+)-(\d+)/(\d+)", self.headers.get("Content-Range", ""))
                if self.headers.get("Digest") != "sha=" + digest or not match or int(match.group(1)) != len(session["data"]):
                    return self.reply(412, {"code": "sha1_mismatch_or_bad_range"})
                session["data"] += data
                part = {"part_id": uuid.uuid4().hex[:8], "offset": int(match.group(1)), "size": len(data), "sha1": digest}
                session["parts"].append(part)
                return self.reply(200, {"part": part})
            if len(parts) == 4 and parts[3] == "commit":
                committed = json.loads(data)["parts"]
                whole = base64.b64encode(hashlib.sha1(session["data"]).digest()).decode()
                if self.headers.get("Digest") != "sha=" + whole or committed != session["parts"] or len(session["data"]) != session["total"]:
                    return self.reply(412, {"code": "commit_mismatch"})
                write(local("box", session["path"]), bytes(session["data"]))
                SESSIONS.pop(parts[2], None)
                return self.reply(201, {"entries": [{"type": "file", "id": to_id(session["path"])}]})
        if parts[0] == "files" and len(parts) >= 2:
            path = from_id(parts[1], "0")
            if len(parts) == 3 and parts[2] == "content":
                return self.redirect_download("box", path)
            if method == "DELETE":
                os.remove(local("box", path))
                return self.reply(204)
        self.reply(404, {"error": "no such call"})

    # ---- Yandex.Disk ----------------------------------------------------------------------
    def yandex(self, method, rest):
        path = self.query.get("path", "")
        target = local("yandex", path)
        if rest == "/upload":
            sid = self.new_session("yandex", path, None)
            return self.reply(200, {"href": f"{self.base()}/session/{sid}", "method": "PUT", "templated": False})
        if rest == "/download":
            if not os.path.isfile(target):
                raise FileNotFoundError(path)
            return self.reply(200, {"href": f"{self.base()}/dl/yandex/{quote(path.strip('/'))}", "method": "GET"})
        if method == "PUT":
            if os.path.isdir(target):
                return self.reply(409, {"error": "DiskPathPointsToExistentDirectoryError"})
            if not os.path.isdir(os.path.dirname(target)):
                return self.reply(409, {"error": "DiskPathDoesntExistsError"})
            os.mkdir(target)
            return self.reply(201, {"href": path})
        if method == "DELETE":
            if os.path.isdir(target):
                shutil.rmtree(target)
            else:
                os.remove(target)
            return self.reply(204)
        if method == "GET" and os.path.exists(target):
            return self.reply(200, {"name": os.path.basename(target), "path": "disk:" + path})
        self.reply(404, {"error": "DiskNotFoundError"})


class GraphSessions(Handler):
    """Graph's upload URL is a path of its own; its chunks are checked like Drive's."""

    def route(self, method):
        if self.path.startswith("/graph-session/"):
            session = SESSIONS.get(self.path[len("/graph-session/"):])
            if session is not None and session["total"] is None:
                match = re.match(r"bytes \d+-\d+/(\d+)", self.headers.get("Content-Range", ""))
                session["total"] = int(match.group(1)) if match else 0
            return self.session_put(self.path[len("/graph-session/"):])
        return super().route(method)


if __name__ == "__main__":
    os.makedirs(ROOT, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", PORT), GraphSessions)
    print(f"cloud API stand-in on http://127.0.0.1:{PORT}, files in {ROOT}", flush=True)
    server.serve_forever()
