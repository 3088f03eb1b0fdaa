#!/usr/bin/env python3
"""Заглушка сайта обновлений GridBot2, чтобы попробовать GridBot2Update вручную.

    python3 stubs/update_site.py VERSION RELEASE_FOLDER PORT

Пишет в новую папку сайта downloads/LAST_VERSION.txt (версия и голый \\n) и
downloads/GridBot2_VERSION.zip (одна папка верхнего уровня GridBot2_VERSION/ с файлами релиза),
затем раздает эту папку на 127.0.0.1:PORT, пока ее не остановят.
"""
import functools
import http.server
import os
import sys
import tempfile
import zipfile


def main():
    Version, ReleaseFolder, Port = sys.argv[1], sys.argv[2], int(sys.argv[3])
    Site = tempfile.mkdtemp(prefix="update_site_")
    Downloads = os.path.join(Site, "downloads")
    os.makedirs(Downloads)

    with open(os.path.join(Downloads, "LAST_VERSION.txt"), "wb") as f:
        f.write(Version.encode("ascii") + b"\n")

    Top = "GridBot2_" + Version
    with zipfile.ZipFile(os.path.join(Downloads, Top + ".zip"), "w", zipfile.ZIP_DEFLATED) as Zip:
        for Folder, _, Files in os.walk(ReleaseFolder):
            for Name in Files:
                FileName = os.path.join(Folder, Name)
                Zip.write(FileName, Top + "/" + os.path.relpath(FileName, ReleaseFolder).replace(os.sep, "/"))

    Handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=Site)
    print("serving http://127.0.0.1:%d/downloads/ from %s" % (Port, Site), flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", Port), Handler).serve_forever()


if __name__ == "__main__":
    main()
