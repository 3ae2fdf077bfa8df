"""Stand-in helper shared by the `claude` and `codex` stand-ins: the MCP client side of those programs.
Like the real programs, it starts the configured `rhino` MCP server (command, args, env added to the
environment), sends `initialize`, `notifications/initialized`, then `tools/call` {name, arguments} per
tool over the server's stdin/stdout (JSON-RPC 2.0, one message per line), and closes its stdin.
"""

import json
import os
import subprocess


def call_rhino_tools(server, calls, client):
    """Starts the rhino MCP server and calls each tool through it over stdio; returns [(ok, text)]."""
    env = dict(os.environ, **{k: str(v) for k, v in (server.get("env") or {}).items()})
    outcomes = []
    try:
        with subprocess.Popen([server["command"]] + list(server.get("args") or []), env=env, text=True, encoding="utf-8",
                              stdin=subprocess.PIPE, stdout=subprocess.PIPE) as proc:
            def send(message):
                proc.stdin.write(json.dumps(dict(message, jsonrpc="2.0")) + "\n")
                proc.stdin.flush()
                line = proc.stdout.readline() if "id" in message else "{}"
                if not line:
                    raise ConnectionError("the rhino MCP server exited")
                return json.loads(line)
            send({"id": 0, "method": "initialize", "params": {"protocolVersion": "2025-06-18", "capabilities": {},
                                                                "clientInfo": {"name": client, "version": "0.0.0"}}})
            send({"method": "notifications/initialized"})
            for i, (name, params) in enumerate(calls, 1):
                reply = send({"id": i, "method": "tools/call", "params": {"name": name, "arguments": params}})
                result = reply.get("result") or {}
                text = "\n".join(c.get("text") or "" for c in result.get("content") or [])
                outcomes.append((not result.get("isError") and "error" not in reply,
                                 text if "error" not in reply else "Error: " + str(reply["error"].get("message"))))
            proc.stdin.close()
    except (OSError, ValueError, KeyError, TypeError, ConnectionError) as e:
        outcomes += [(False, "Error: the rhino MCP server failed (%s)" % e)] * (len(calls) - len(outcomes))
    return outcomes
