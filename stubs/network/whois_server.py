#!/usr/bin/env python3
"""Stand-in for the WHOIS registries that LSTools asks (port 43): whois.iana.org, the root, and one
registry it refers to. Both answer from a small record file, the way real registries do: the root
answers a name whose zone the file holds with a "refer:" line naming the registry, the registry
answers with the record, and an unknown name gets a "No match" answer.

Usage: whois_server.py RECORDS [ROOT_ADDRESS REGISTRY_ADDRESS REGISTRY_NAME]
(defaults: 127.0.0.1, 127.0.0.2 and whois.nic.test, port 43)."""
import socketserver
import sys
import threading


def load(path):
    """Records are blocks headed "[name]"; the zone of a name is its last label."""
    records, name = {}, None
    with open(path, encoding="utf-8") as source:
        for line in source:
            line = line.rstrip("\n")
            if line.startswith("[") and line.endswith("]"):
                name = line[1:-1].lower()
                records[name] = []
            elif name is not None and line and not line.startswith("#"):
                records[name].append(line)
    return records


def serve(address, answer):
    class Handler(socketserver.StreamRequestHandler):
        def handle(self):
            query = self.rfile.readline(1024).decode("utf-8", "replace").strip().lower().rstrip(".")
            print(address, "query", query, flush=True)
            self.wfile.write((answer(query) + "\r\n").encode("utf-8"))

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer((address, 43), Handler)
    threading.Thread(target=server.serve_forever, daemon=True).start()
    return server


def main():
    records = load(sys.argv[1])
    root_address, registry_address, registry_name = (sys.argv[2:5] + ["127.0.0.1", "127.0.0.2", "whois.nic.test"][len(sys.argv[2:5]):])
    zones = {name.rsplit(".", 1)[-1] for name in records}

    def root(query):
        zone = query.rsplit(".", 1)[-1]
        if zone not in zones:
            return 'No match for "%s".' % query
        return "%% IANA WHOIS stand-in\r\n\r\ndomain:       %s\r\nrefer:        %s\r\nstatus:       ACTIVE" % (zone.upper(), registry_name)

    def registry(query):
        if query not in records:
            return 'No match for "%s".' % query
        return "\r\n".join(records[query])

    serve(root_address, root)
    serve(registry_address, registry)
    print("WHOIS stand-in: root on %s:43, %s on %s:43" % (root_address, registry_name, registry_address), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
