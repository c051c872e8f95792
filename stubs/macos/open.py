#!/usr/bin/env python3
"""Stand-in for macOS's /usr/bin/open and for the system browser (installed as open and as the xdg-open
that .NET's shell-execute starts on Linux).

    open URL            fetches the http(s) address as a person's browser does when they approve what it
                        shows: through HTTPS_PROXY/HTTP_PROXY (NO_PROXY honoured), following redirects
    open [-R] PATH      a file or folder: writes what Finder would show
    open -a APP | -b ID answers as a Mac without that app (exit 1)

Each thing shown is written as one line to the log, $TMPDIR/open-stand-in.log (/tmp when unset).
"""
import os
import sys
import tempfile
import urllib.request

LOG = os.path.join(tempfile.gettempdir(), "open-stand-in.log")


def log(line):
    with open(LOG, "a", encoding="utf-8") as out:
        out.write(line + "\n")


def browse(url):
    try:
        with urllib.request.urlopen(urllib.request.Request(url, headers={"User-Agent": "open stand-in"}), timeout=30) as page:
            text = page.read(4096).decode("utf-8", "replace")
            log(f"browser: {url} -> {page.status} {page.url} {' '.join(text.split())[:200]}")
    except Exception as problem:  # a browser shows its error page and stays open
        log(f"browser: {url} -> {problem}")


def main(args):
    if args and args[0] in ("-a", "-b"):
        kind = "named" if args[0] == "-a" else "with bundle identifier"
        print(f"Unable to find application {kind} '{args[1] if len(args) > 1 else ''}'", file=sys.stderr)
        return 1
    reveal = bool(args) and args[0] == "-R"
    for target in args[1:] if reveal else args:
        if target.startswith(("http://", "https://")):
            browse(target)
        elif os.path.exists(target):
            log(f"finder: {'reveal' if reveal else 'open'} {os.path.abspath(target)}")
        else:
            print(f"The file {target} does not exist.", file=sys.stderr)
            return 1
    return 0


sys.exit(main(sys.argv[1:]))
