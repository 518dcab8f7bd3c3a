#!/usr/bin/env python3
"""Stand-in for a NuGet v2 (OData) package feed server, for tests on a machine with no feed.

Serves the packages kept in one folder on 127.0.0.1 and answers the calls NuGetClient makes:
  GET  /api/v2/Packages[?$filter=IsLatestVersion]   Atom feed of the stored packages
  GET  /api/v2/FindPackagesById()?id='X'            Atom feed of every version of X
  GET  /api/v2/package/{id}/{version}               the .nupkg bytes
  PUT  /api/v2/package                              multipart field "package"; with --key, a wrong
                                                    X-NuGet-ApiKey is refused with 403
Id and version come from each package's nuspec.

Usage: nuget_feed.py --port PORT --dir FOLDER [--key APIKEY]
"""
import email.parser, email.policy, io, os, re, zipfile
import xml.etree.ElementTree as ET
from datetime import datetime, timezone
from urllib.parse import urlsplit, parse_qs, unquote
from xml.sax.saxutils import escape
import stub_http


def read_nuspec(data):
    """(id, version) from the nuspec at the root of a package, whatever its namespace."""
    with zipfile.ZipFile(io.BytesIO(data)) as z:
        name = next(n for n in z.namelist() if n.endswith(".nuspec") and "/" not in n)
        root = ET.fromstring(z.read(name))
    meta = {el.tag.split("}")[-1]: (el.text or "").strip() for el in root.iter()}
    return meta["id"], meta["version"]


def version_key(version):
    release, _, pre = version.partition("-")
    nums = [int(p) if p.isdigit() else 0 for p in release.split("+")[0].split(".")]
    nums += [0] * (4 - len(nums))
    # a release sorts after its pre-releases
    return (nums, 1 if not pre else 0, [(0, int(p), "") if p.isdigit() else (1, 0, p.lower()) for p in pre.split(".")] if pre else [])


class Feed:
    def __init__(self, folder):
        self.folder = folder
        os.makedirs(folder, exist_ok=True)

    def packages(self):
        result = []
        for name in sorted(os.listdir(self.folder)):
            if not name.endswith(".nupkg"):
                continue
            path = os.path.join(self.folder, name)
            with open(path, "rb") as f:
                pid, ver = read_nuspec(f.read())
            result.append((pid, ver, path))
        return result

    def latest(self):
        best = {}
        for pid, ver, path in self.packages():
            cur = best.get(pid.lower())
            if cur is None or version_key(ver) > version_key(cur[1]):
                best[pid.lower()] = (pid, ver, path)
        return sorted(best.values())

    def store(self, data):
        pid, ver = read_nuspec(data)
        with open(os.path.join(self.folder, f"{pid}.{ver}.nupkg"), "wb") as f:
            f.write(data)
        return pid, ver


def atom(entries, base):
    out = ['<?xml version="1.0" encoding="utf-8"?>',
           '<feed xmlns="http://www.w3.org/2005/Atom" '
           'xmlns:d="http://schemas.microsoft.com/ado/2007/08/dataservices" '
           'xmlns:m="http://schemas.microsoft.com/ado/2007/08/dataservices/metadata">',
           '<title type="text">Packages</title>']
    for pid, ver, path in entries:
        published = datetime.fromtimestamp(os.path.getmtime(path), timezone.utc).strftime("%Y-%m-%dT%H:%M:%S")
        out.append(f'<entry><id>{escape(base)}/api/v2/Packages(Id=\'{escape(pid)}\',Version=\'{escape(ver)}\')</id>'
                   f'<title type="text">{escape(pid)}</title>'
                   f'<content type="application/zip" src="{escape(base)}/api/v2/package/{escape(pid)}/{escape(ver)}"/>'
                   f'<m:properties><d:Version>{escape(ver)}</d:Version><d:Published>{published}</d:Published>'
                   f'<d:PackageSize>{os.path.getsize(path)}</d:PackageSize></m:properties></entry>')
    out.append('</feed>')
    return "\n".join(out).encode("utf-8")


class Handler(stub_http.Handler):
    feed = None
    key = None

    def do_GET(self):
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query)
        base = f"http://{self.headers.get('Host', '127.0.0.1')}"
        if path == "/api/v2/Packages":
            latest = "IsLatestVersion" in query.get("$filter", [""])[0]
            return self.reply(200, atom(self.feed.latest() if latest else self.feed.packages(), base), "application/atom+xml")
        if path == "/api/v2/FindPackagesById()":
            wanted = query.get("id", ["''"])[0].strip("'").lower()
            return self.reply(200, atom([p for p in self.feed.packages() if p[0].lower() == wanted], base), "application/atom+xml")
        m = re.fullmatch(r"/api/v2/package/([^/]+)/([^/]+)", path)
        if m:
            for pid, ver, file in self.feed.packages():
                if pid.lower() == m.group(1).lower() and ver.lower() == m.group(2).lower():
                    with open(file, "rb") as f:
                        return self.reply(200, f.read(), "application/zip")
        self.reply(404, b"Not found")

    def do_PUT(self):
        if urlsplit(self.path).path.rstrip("/") != "/api/v2/package":
            return self.reply(404, b"Not found")
        if self.key is not None and self.headers.get("X-NuGet-ApiKey") != self.key:
            return self.reply(403, b"The specified API key is invalid.")
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
            b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
        for part in message.iter_parts():
            if part.get_param("name", header="content-disposition") == "package":
                pid, ver = self.feed.store(part.get_payload(decode=True))
                return self.reply(201, f"Created {pid} {ver}".encode())
        self.reply(400, b"No package field")


def main():
    args = stub_http.arguments(("--key", False))
    Handler.feed, Handler.key = Feed(args.dir), args.key
    stub_http.serve(Handler, args.port)


if __name__ == "__main__":
    main()
