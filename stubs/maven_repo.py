#!/usr/bin/env python3
"""Stand-in for a Maven repository and its search service, for tests on a machine with no network.

Serves one folder in Maven's repository layout on 127.0.0.1:
  GET /maven2/<group path>/<artifact>/...           the folder's files (maven-metadata.xml, .pom, .jar)
  GET /solrsearch/select?q=g:"<group>"              JSON {"response": {"docs": [{"g", "a", "latestVersion"}]}}
The search lists each artifact of the group that has a maven-metadata.xml and a jar, with the
metadata's <latest> (else <release>, else its last <version>) as latestVersion.

Usage: maven_repo.py --port PORT --dir FOLDER
"""
import json, os, re
import xml.etree.ElementTree as ET
from urllib.parse import urlsplit, parse_qs, unquote
import stub_http


class Handler(stub_http.Handler):
    root = None

    def do_GET(self):
        url = urlsplit(self.path)
        path = unquote(url.path)
        if path == "/solrsearch/select":
            match = re.fullmatch(r'g:"([^"]+)"', parse_qs(url.query).get("q", [""])[0])
            docs = self.search(match.group(1)) if match else []
            body = json.dumps({"response": {"numFound": len(docs), "docs": docs}}).encode()
            return self.reply(200, body, "application/json")
        if path.startswith("/maven2/"):
            file = os.path.normpath(os.path.join(self.root, path[len("/maven2/"):]))
            if file.startswith(self.root) and os.path.isfile(file):
                with open(file, "rb") as f:
                    ctype = "text/xml" if file.endswith((".xml", ".pom")) else "application/java-archive"
                    return self.reply(200, f.read(), ctype)
        self.reply(404, b"Not found", "text/plain")

    def search(self, group):
        folder = os.path.join(self.root, *group.split("."))
        docs = []
        for artifact in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
            metadata = os.path.join(folder, artifact, "maven-metadata.xml")
            if not os.path.isfile(metadata):
                continue
            has_jar = any(f.endswith(".jar") for _, _, files in os.walk(os.path.join(folder, artifact)) for f in files)
            if not has_jar:
                continue
            meta = ET.parse(metadata).getroot()
            versions = [v.text for v in meta.iter("version") if v.text]
            latest = meta.findtext(".//latest") or meta.findtext(".//release") or (versions[-1] if versions else None)
            docs.append({"id": f"{group}:{artifact}", "g": group, "a": artifact, "latestVersion": latest, "p": "jar"})
        return docs


def main():
    args = stub_http.arguments()
    Handler.root = os.path.abspath(args.dir)
    stub_http.serve(Handler, args.port)


if __name__ == "__main__":
    main()
