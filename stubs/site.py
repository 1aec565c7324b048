# Stand-in for the vendor's download site: serves a folder by URL path, for any host name, on 127.0.0.1.
# The checker reaches it through http_proxy, so a request names the whole URL.
# Usage: python3 site.py PORT FOLDER
import functools, http.server, sys, urllib.parse

class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        return super().translate_path(urllib.parse.urlsplit(path).path)

handler = functools.partial(Handler, directory=sys.argv[2])
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()
