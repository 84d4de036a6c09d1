# Stand-in for the vendor's update server (http://url/update/, and http://update/ with appset/update.ini),
# which can't be had here. Serves the files of FOLDER on 127.0.0.1:PORT to a program that reaches it through
# http_proxy=http://127.0.0.1:PORT: GET http://url/update//1.0.0 gives FOLDER/update/1.0.0,
# GET http://update//1.0.0 gives FOLDER/1.0.0.
# Usage: python3 stubs/update_server.py FOLDER PORT
import functools
import sys
from http.server import HTTPServer, SimpleHTTPRequestHandler
from urllib.parse import urlsplit


class ProxiedFileHandler(SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urlsplit(path).path)


if __name__ == "__main__":
    handler = functools.partial(ProxiedFileHandler, directory=sys.argv[1])
    HTTPServer(("127.0.0.1", int(sys.argv[2])), handler).serve_forever()
