"""MCP server over stdio (JSON-RPC 2.0, one message per line) that forwards each tool call to
Rhino Elnerio's socket on 127.0.0.1 (each frame a 4-byte big-endian length + UTF-8 JSON).

Port: RHINO_ELNERIO_PORT, else <ApplicationData>/RhinoElnerio/active_port; token: socket_token there.
"""

import json
import os
import socket
import struct
import sys

from rhino_mcp import __version__

NOT_RUNNING = "Rhino MCP is not running. Start MCP in Rhino (Elnerio panel, or the ElnerioMcp command > Enable), then try again."


def app_data_dir():
    if os.name == "nt":
        base = os.environ.get("APPDATA") or os.path.expanduser("~")
    else:
        base = os.environ.get("XDG_CONFIG_HOME") or os.path.join(os.path.expanduser("~"), ".config")
    return os.path.join(base, "RhinoElnerio")


def read_exact(sock, n):
    data = b""
    while len(data) < n:
        part = sock.recv(n - len(data))
        if not part:
            raise ConnectionError("Rhino closed the connection")
        data += part
    return data


def send_frame(sock, obj):
    data = json.dumps(obj).encode("utf-8")
    sock.sendall(struct.pack(">I", len(data)) + data)


def read_frame(sock):
    (length,) = struct.unpack(">I", read_exact(sock, 4))
    return json.loads(read_exact(sock, length).decode("utf-8"))


def call_rhino(command, params):
    """Sends one command to the socket; returns its reply (a dict). Raises OSError when no socket is up."""
    def read(name):
        with open(os.path.join(app_data_dir(), name), encoding="utf-8") as f:
            return f.read().strip()
    try:
        port = int(os.environ.get("RHINO_ELNERIO_PORT") or read("active_port"))
    except ValueError as e:
        raise OSError(str(e))
    token = read("socket_token")
    with socket.create_connection(("127.0.0.1", port), timeout=10) as sock:
        sock.settimeout(300)
        send_frame(sock, {"auth": token})
        auth = read_frame(sock)
        if not auth.get("success"):
            raise OSError("Rhino refused the connection (%s)" % auth.get("error"))
        send_frame(sock, {"command": command, "params": params})
        return read_frame(sock)


def list_tools():
    reply = call_rhino("discover_tools", {})
    names = (reply.get("result") or {}).get("tools") or []
    return [{"name": n, "description": "Rhino Elnerio tool " + n, "inputSchema": {"type": "object", "additionalProperties": True}}
            for n in names]


def call_tool(params):
    try:
        reply = call_rhino(params.get("name"), params.get("arguments") or {})
    except OSError as e:
        return {"content": [{"type": "text", "text": NOT_RUNNING + " (" + str(e) + ")"}], "isError": True}
    return {"content": [{"type": "text", "text": json.dumps(reply)}], "isError": reply.get("success") is False}


def handle(message):
    """The response to one JSON-RPC message, or None for a notification."""
    method, params = message.get("method"), message.get("params") or {}
    if "id" not in message:
        return None
    try:
        if method == "initialize":
            result = {"protocolVersion": params.get("protocolVersion") or "2024-11-05",
                      "capabilities": {"tools": {}}, "serverInfo": {"name": "rhino", "version": __version__}}
        elif method == "ping":
            result = {}
        elif method == "tools/list":
            result = {"tools": list_tools()}
        elif method == "tools/call":
            result = call_tool(params)
        else:
            return {"jsonrpc": "2.0", "id": message["id"], "error": {"code": -32601, "message": "Method not found: %s" % method}}
    except OSError as e:
        return {"jsonrpc": "2.0", "id": message["id"], "error": {"code": -32603, "message": NOT_RUNNING + " (" + str(e) + ")"}}
    return {"jsonrpc": "2.0", "id": message["id"], "result": result}


def main():
    for raw in sys.stdin.buffer:
        line = raw.decode("utf-8", errors="replace")
        if not line.strip():
            continue
        try:
            message = json.loads(line)
        except ValueError as e:
            response = {"jsonrpc": "2.0", "id": None, "error": {"code": -32700, "message": "Parse error: %s" % e}}
        else:
            response = handle(message)
        if response is not None:
            sys.stdout.write(json.dumps(response) + "\n")
            sys.stdout.flush()


if __name__ == "__main__":
    main()
