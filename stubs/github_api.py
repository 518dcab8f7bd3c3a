#!/usr/bin/env python3
"""Stand-in for GitHub's REST API, for tests on a machine that cannot reach GitHub.

Serves on 127.0.0.1 for one user, checking the bearer token it was started with (401 otherwise):
  GET  /user                              {"login"}
  GET  /repos/{owner}/{name}              the repository, 404 when missing
  GET  /user/repos?per_page=&page=        the user's repositories (and those of its orgs), by full name
  POST /user/repos, /orgs/{org}/repos     {"name", "private"} creates a repository: a real bare git
                                          repository below --dir, which clone_url names; 422 if taken
Repositories carry name, full_name, html_url, clone_url, ssh_url (git@localhost:<path>) and private.

Usage: github_api.py --port PORT --dir FOLDER --token TOKEN [--user LOGIN]
"""
import json, os, re, subprocess
from urllib.parse import urlsplit, parse_qs
import stub_http


class Handler(stub_http.Handler):
    root = token = user = None

    def repo(self, owner, name):
        path = os.path.join(self.root, owner, name + ".git")
        if not os.path.isdir(path):
            return None
        with open(os.path.join(path, "stub-private")) as f:
            private = f.read() == "true"
        host = self.headers.get("Host", "127.0.0.1")
        return {"name": name, "full_name": f"{owner}/{name}", "html_url": f"http://{host}/{owner}/{name}",
                "clone_url": path, "ssh_url": f"git@localhost:{path}", "private": private}

    def send_json(self, code, value):
        self.reply(code, json.dumps(value).encode(), "application/json")

    def authorized(self):
        if self.headers.get("Authorization") == f"Bearer {self.token}":
            return True
        self.send_json(401, {"message": "Bad credentials"})
        return False

    def do_GET(self):
        if not self.authorized():
            return
        url = urlsplit(self.path)
        parts = url.path.strip("/").split("/")
        if parts == ["user"]:
            return self.send_json(200, {"login": self.user})
        if len(parts) == 3 and parts[0] == "repos":
            repo = self.repo(parts[1], parts[2])
            return self.send_json(200, repo) if repo else self.send_json(404, {"message": "Not Found"})
        if parts == ["user", "repos"]:
            query = parse_qs(url.query)
            per_page, page = int(query.get("per_page", ["30"])[0]), int(query.get("page", ["1"])[0])
            repos = sorted((self.repo(owner, name[:-4]) for owner in os.listdir(self.root)
                            for name in os.listdir(os.path.join(self.root, owner)) if name.endswith(".git")),
                           key=lambda r: r["full_name"].lower())
            return self.send_json(200, repos[(page - 1) * per_page:page * per_page])
        self.send_json(404, {"message": "Not Found"})

    def do_POST(self):
        if not self.authorized():
            return
        parts = urlsplit(self.path).path.strip("/").split("/")
        if parts == ["user", "repos"]:
            owner = self.user
        elif len(parts) == 3 and parts[0] == "orgs" and parts[2] == "repos":
            owner = parts[1]
        else:
            return self.send_json(404, {"message": "Not Found"})
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))) or b"{}")
        name = body.get("name", "")
        if not re.fullmatch(r"[A-Za-z0-9._-]+", name):
            return self.send_json(422, {"message": "Validation Failed"})
        if self.repo(owner, name):
            return self.send_json(422, {"message": "name already exists on this account"})
        path = os.path.join(self.root, owner, name + ".git")
        subprocess.run(["git", "init", "--quiet", "--bare", "--initial-branch=main", path], check=True)
        with open(os.path.join(path, "stub-private"), "w") as f:
            f.write("true" if body.get("private") else "false")
        self.send_json(201, self.repo(owner, name))


def main():
    args = stub_http.arguments(("--token", True), ("--user", False))
    Handler.root, Handler.token, Handler.user = os.path.abspath(args.dir), args.token, args.user or "octo"
    os.makedirs(Handler.root, exist_ok=True)
    stub_http.serve(Handler, args.port)


if __name__ == "__main__":
    main()
