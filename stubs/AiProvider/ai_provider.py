#!/usr/bin/env python3
"""Stand-in for the AI providers' HTTP APIs (Anthropic Messages, OpenAI-compatible Chat
Completions, OpenAI Responses, and the key tests), written from the plug-in's callers
(AIProxyClient's BYOK paths, ByokEndpoints, SettingsDialog's key test), not from any
vendor's source. No model runs here.

The plug-in reaches it through its `byok_base_url` setting, e.g. http://127.0.0.1:<port>/v1
(any path prefix is accepted; the route is chosen by the path's ending).

Routes:
  POST .../messages          Anthropic Messages, JSON or `stream: true` SSE
  POST .../chat/completions  OpenAI-compatible Chat Completions, JSON only
  POST .../responses         OpenAI Responses, JSON or `stream: true` SSE
  GET  .../models            key test (OpenAI, Anthropic, DeepSeek)
  GET  .../key               key test (OpenRouter)
Every request must carry a key (`x-api-key` or `Authorization: Bearer`); none is a 401.
With `--key K`, any other key is a 401 too.

Answer rule, the same on every route:
  1. the LAST message is a tool result (tool_result block / role "tool" /
     function_call_output): a text reply `Tool result: <first 400 chars>`, stop_reason end_turn;
  2. else the last user text names one of the request's tools followed by a JSON object
     (`create_point {"position":[1,2,3]}`): that tool call, once per such mention, in order
     (stop_reason tool_use);
  3. else a text reply `You said: <text>`.
"The last user text" is the last text block of the last user message, from its last
`User request:` marker on when it has one (the plug-in puts scene context before that marker).
Token counts are rough sizes (characters / 4) of the request and the reply.

Run:  python3 ai_provider.py [--port N] [--key K]   (prints `listening on http://127.0.0.1:<port>`)
"""

import argparse
import json
import os
import re
import sys
import time
import uuid

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.realpath(__file__))))
from http_stand_in import StandInHandler, serve  # noqa: E402

QUOTE_LIMIT = 400


def new_id(prefix):
    return prefix + uuid.uuid4().hex[:24]


def approx_tokens(value):
    text = value if isinstance(value, str) else json.dumps(value, ensure_ascii=False)
    return max(1, len(text) // 4)


def user_request_part(text):
    marker = "User request:"
    i = text.rfind(marker)
    return text[i + len(marker):].strip() if i >= 0 else text.strip()


def find_tool_calls(text, tool_names):
    """Every `<tool name> {json object}` in the text, in order, as (name, dict)."""
    if not text or not tool_names:
        return []
    names = sorted(set(tool_names), key=len, reverse=True)
    pattern = re.compile(r"(?<![A-Za-z0-9_.])(" + "|".join(re.escape(n) for n in names) + r")\s*(?=\{)")
    decoder = json.JSONDecoder()
    calls = []
    pos = 0
    while True:
        m = pattern.search(text, pos)
        if not m:
            break
        try:
            obj, end = decoder.raw_decode(text, m.end())
        except ValueError:
            pos = m.end()
            continue
        if isinstance(obj, dict):
            calls.append((m.group(1), obj))
            pos = end
        else:
            pos = m.end()
    return calls


def decide(last_is_tool_result, tool_result_text, user_text, tool_names):
    """The rule. Returns ("text", reply) or ("tools", [(name, input), ...])."""
    if last_is_tool_result:
        return "text", "Tool result: " + (tool_result_text or "")[:QUOTE_LIMIT]
    request = user_request_part(user_text or "")
    calls = find_tool_calls(request, tool_names)
    if calls:
        return "tools", calls
    return "text", "You said: " + request[:QUOTE_LIMIT]


def block_text(content):
    """Text of a tool result's content: a string, or text blocks joined (others as JSON)."""
    if content is None:
        return ""
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        parts = []
        for b in content:
            if isinstance(b, dict) and b.get("type") == "text":
                parts.append(str(b.get("text") or ""))
            else:
                parts.append(json.dumps(b, ensure_ascii=False))
        return "\n".join(parts)
    return json.dumps(content, ensure_ascii=False)


def last_text_of(content):
    """Last text piece of a message's content (a string, or blocks/parts with text)."""
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        texts = [str(b.get("text") or "") for b in content
                 if isinstance(b, dict) and b.get("type") in ("text", "input_text") and b.get("text")]
        return texts[-1] if texts else ""
    return ""


class ApiError(Exception):
    def __init__(self, status, message, kind="invalid_request_error"):
        super().__init__(message)
        self.status, self.message, self.kind = status, message, kind


# ---------------------------------------------------------------- Anthropic Messages

def anthropic_plan(body):
    messages = body.get("messages")
    if not isinstance(body.get("model"), str) or not body["model"]:
        raise ApiError(400, "model: Field required")
    if not isinstance(body.get("max_tokens"), int):
        raise ApiError(400, "max_tokens: Field required")
    if not isinstance(messages, list) or not messages:
        raise ApiError(400, "messages: at least one message is required")
    prev_tool_ids = set()
    for i, m in enumerate(messages):
        if not isinstance(m, dict) or m.get("role") not in ("user", "assistant"):
            raise ApiError(400, "messages.%d.role: Input should be 'user' or 'assistant'" % i)
        blocks = m.get("content") if isinstance(m.get("content"), list) else []
        if m["role"] == "user":
            result_ids = [b.get("tool_use_id") for b in blocks if isinstance(b, dict) and b.get("type") == "tool_result"]
            for rid in result_ids:
                if rid not in prev_tool_ids:
                    raise ApiError(400, "messages.%d: unexpected `tool_use_id` found in `tool_result` blocks: %s. "
                                        "Each `tool_result` block must have a corresponding `tool_use` block in the previous message." % (i, rid))
            missing = prev_tool_ids - set(result_ids)
            if missing:
                raise ApiError(400, "messages.%d: `tool_use` ids were found without `tool_result` blocks immediately after: %s"
                                    % (i - 1, ", ".join(sorted(missing))))
            prev_tool_ids = set()
        else:
            if prev_tool_ids:
                raise ApiError(400, "messages.%d: `tool_use` ids were found without `tool_result` blocks immediately after: %s"
                                    % (i - 1, ", ".join(sorted(prev_tool_ids))))
            prev_tool_ids = {b.get("id") for b in blocks if isinstance(b, dict) and b.get("type") == "tool_use"}
    last = messages[-1]
    if last.get("role") != "user":
        raise ApiError(400, "This stand-in answers only when the last message is from the user.")
    tools = [t.get("name") for t in body.get("tools") or [] if isinstance(t, dict) and t.get("name")]
    content = last.get("content")
    results = [b for b in content if isinstance(b, dict) and b.get("type") == "tool_result"] if isinstance(content, list) else []
    if results:
        return decide(True, block_text(results[-1].get("content")), None, tools)
    return decide(False, None, last_text_of(content), tools)


def anthropic_blocks(plan):
    kind, value = plan
    if kind == "text":
        return [{"type": "text", "text": value}], "end_turn"
    return [{"type": "tool_use", "id": new_id("toolu_"), "name": n, "input": inp} for n, inp in value], "tool_use"


def anthropic_message(body):
    content, stop = anthropic_blocks(anthropic_plan(body))
    return {
        "id": new_id("msg_"), "type": "message", "role": "assistant", "model": body["model"],
        "content": content, "stop_reason": stop, "stop_sequence": None,
        "usage": {"input_tokens": approx_tokens(body), "output_tokens": approx_tokens(content)},
    }


def anthropic_events(msg):
    """The Messages stream for a finished message, text and tool input in small pieces."""
    start = dict(msg, content=[], stop_reason=None,
                 usage={"input_tokens": msg["usage"]["input_tokens"], "output_tokens": 1})
    yield "message_start", {"type": "message_start", "message": start}
    for i, block in enumerate(msg["content"]):
        if block["type"] == "text":
            yield "content_block_start", {"type": "content_block_start", "index": i,
                                          "content_block": {"type": "text", "text": ""}}
            for piece in chunks(block["text"], 12):
                yield "content_block_delta", {"type": "content_block_delta", "index": i,
                                              "delta": {"type": "text_delta", "text": piece}}
        else:
            yield "content_block_start", {"type": "content_block_start", "index": i,
                                          "content_block": {"type": "tool_use", "id": block["id"],
                                                            "name": block["name"], "input": {}}}
            for piece in chunks(json.dumps(block["input"], ensure_ascii=False), 16):
                yield "content_block_delta", {"type": "content_block_delta", "index": i,
                                              "delta": {"type": "input_json_delta", "partial_json": piece}}
        yield "content_block_stop", {"type": "content_block_stop", "index": i}
    yield "message_delta", {"type": "message_delta",
                            "delta": {"stop_reason": msg["stop_reason"], "stop_sequence": None},
                            "usage": {"output_tokens": msg["usage"]["output_tokens"]}}
    yield "message_stop", {"type": "message_stop"}


def chunks(text, size):
    return [text[i:i + size] for i in range(0, len(text), size)] or [""]


# ---------------------------------------------------------------- OpenAI Chat Completions

def chat_completion(body):
    messages = body.get("messages")
    if not isinstance(body.get("model"), str) or not body["model"]:
        raise ApiError(400, "you must provide a model parameter")
    if not isinstance(messages, list) or not messages:
        raise ApiError(400, "'messages' must contain at least one message")
    if body.get("stream"):
        raise ApiError(400, "This stand-in serves Chat Completions without streaming only.")
    open_calls = set()
    for i, m in enumerate(messages):
        role = m.get("role") if isinstance(m, dict) else None
        if role not in ("system", "developer", "user", "assistant", "tool"):
            raise ApiError(400, "messages[%d].role is not valid" % i)
        if role == "tool":
            if m.get("tool_call_id") not in open_calls:
                raise ApiError(400, "messages with role 'tool' must be a response to a preceeding message with 'tool_calls'.")
            open_calls.discard(m.get("tool_call_id"))
            continue
        if open_calls:
            raise ApiError(400, "An assistant message with 'tool_calls' must be followed by tool messages responding "
                                "to each 'tool_call_id'. The following tool_call_ids did not have response messages: "
                                + ", ".join(sorted(open_calls)))
        if role == "assistant":
            open_calls = {c.get("id") for c in m.get("tool_calls") or [] if isinstance(c, dict)}
    last = messages[-1]
    tools = [(t.get("function") or {}).get("name") for t in body.get("tools") or [] if isinstance(t, dict)]
    tools = [n for n in tools if n]
    if last.get("role") == "tool":
        plan = decide(True, block_text(last.get("content")), None, tools)
    elif last.get("role") == "user":
        plan = decide(False, None, last_text_of(last.get("content")), tools)
    else:
        raise ApiError(400, "This stand-in answers only when the last message is from the user or a tool.")
    kind, value = plan
    message = {"role": "assistant", "content": None}
    if kind == "text":
        message["content"] = value
        finish = "stop"
        out = value
    else:
        message["tool_calls"] = [{"id": new_id("call_"), "type": "function",
                                  "function": {"name": n, "arguments": json.dumps(inp, ensure_ascii=False)}}
                                 for n, inp in value]
        finish = "tool_calls"
        out = message["tool_calls"]
    prompt, completion = approx_tokens(body), approx_tokens(out)
    return {
        "id": new_id("chatcmpl-"), "object": "chat.completion", "created": int(time.time()),
        "model": body["model"],
        "choices": [{"index": 0, "message": message, "finish_reason": finish}],
        "usage": {"prompt_tokens": prompt, "completion_tokens": completion, "total_tokens": prompt + completion},
    }


# ---------------------------------------------------------------- OpenAI Responses

def responses_object(body):
    items = body.get("input")
    if not isinstance(body.get("model"), str) or not body["model"]:
        raise ApiError(400, "Missing required parameter: 'model'.")
    if isinstance(items, str):
        items = [{"role": "user", "content": items}]
    if not isinstance(items, list) or not items:
        raise ApiError(400, "Missing required parameter: 'input'.")
    calls = {i.get("call_id") for i in items if isinstance(i, dict) and i.get("type") == "function_call"}
    outputs = {i.get("call_id") for i in items if isinstance(i, dict) and i.get("type") == "function_call_output"}
    if outputs - calls:
        raise ApiError(400, "No tool call found for function call output with call_id %s." % sorted(outputs - calls)[0])
    if calls - outputs:
        raise ApiError(400, "No tool output found for function call %s." % sorted(calls - outputs)[0])
    tools = [t.get("name") for t in body.get("tools") or [] if isinstance(t, dict) and t.get("name")]
    last = items[-1]
    if last.get("type") == "function_call_output":
        plan = decide(True, block_text(last.get("output")), None, tools)
    elif last.get("role") == "user":
        plan = decide(False, None, last_text_of(last.get("content")), tools)
    else:
        raise ApiError(400, "This stand-in answers only when the last input item is from the user or a tool.")
    kind, value = plan
    if kind == "text":
        output = [{"type": "message", "id": new_id("msg_"), "status": "completed", "role": "assistant",
                   "content": [{"type": "output_text", "text": value, "annotations": []}]}]
    else:
        output = [{"type": "function_call", "id": new_id("fc_"), "call_id": new_id("call_"), "name": n,
                   "arguments": json.dumps(inp, ensure_ascii=False), "status": "completed"} for n, inp in value]
    inp_t, out_t = approx_tokens(body), approx_tokens(output)
    return {
        "id": new_id("resp_"), "object": "response", "created_at": int(time.time()), "status": "completed",
        "error": None, "incomplete_details": None, "model": body["model"], "output": output,
        "usage": {"input_tokens": inp_t, "output_tokens": out_t, "total_tokens": inp_t + out_t},
    }


def responses_events(resp):
    seq = iter(range(10 ** 9))
    pending = dict(resp, status="in_progress", output=[], usage=None)
    yield "response.created", {"type": "response.created", "sequence_number": next(seq), "response": pending}
    for idx, item in enumerate(resp["output"]):
        if item["type"] == "message":
            text = item["content"][0]["text"]
            yield "response.output_item.added", {"type": "response.output_item.added", "sequence_number": next(seq),
                                                 "output_index": idx, "item": dict(item, status="in_progress", content=[])}
            for piece in chunks(text, 12):
                yield "response.output_text.delta", {"type": "response.output_text.delta", "sequence_number": next(seq),
                                                     "item_id": item["id"], "output_index": idx, "content_index": 0,
                                                     "delta": piece}
            yield "response.output_text.done", {"type": "response.output_text.done", "sequence_number": next(seq),
                                                "item_id": item["id"], "output_index": idx, "content_index": 0,
                                                "text": text}
        else:
            yield "response.output_item.added", {"type": "response.output_item.added", "sequence_number": next(seq),
                                                 "output_index": idx, "item": dict(item, status="in_progress", arguments="")}
            for piece in chunks(item["arguments"], 16):
                yield "response.function_call_arguments.delta", {
                    "type": "response.function_call_arguments.delta", "sequence_number": next(seq),
                    "item_id": item["id"], "output_index": idx, "delta": piece}
            yield "response.function_call_arguments.done", {
                "type": "response.function_call_arguments.done", "sequence_number": next(seq),
                "item_id": item["id"], "output_index": idx, "arguments": item["arguments"]}
        yield "response.output_item.done", {"type": "response.output_item.done", "sequence_number": next(seq),
                                            "output_index": idx, "item": item}
    yield "response.completed", {"type": "response.completed", "sequence_number": next(seq), "response": resp}


# ---------------------------------------------------------------- HTTP

class Handler(StandInHandler):
    server_version = "AiProviderStandIn/1.0"
    required_key = None

    def send_json(self, status, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("request-id", new_id("req_"))
        self.end_headers()
        self.wfile.write(data)

    def send_error_json(self, status, message, kind, anthropic):
        if anthropic:
            self.send_json(status, {"type": "error", "error": {"type": kind, "message": message}})
        else:
            self.send_json(status, {"error": {"message": message, "type": kind, "code": None}})

    def send_sse(self, events):
        self.send_response(200)
        self.send_header("Content-Type", "text/event-stream; charset=utf-8")
        self.send_header("Cache-Control", "no-cache")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True
        for name, data in events:
            self.wfile.write(("event: %s\ndata: %s\n\n" % (name, json.dumps(data, ensure_ascii=False))).encode("utf-8"))
            self.wfile.flush()

    def route(self):
        path = self.path.split("?", 1)[0].rstrip("/")
        for suffix in ("/chat/completions", "/messages", "/responses", "/models", "/key"):
            if path.endswith(suffix):
                return suffix
        return None

    def key_ok(self):
        key = (self.headers.get("x-api-key") or "").strip()
        auth = (self.headers.get("Authorization") or "").strip()
        if not key and auth.lower().startswith("bearer "):
            key = auth[7:].strip()
        if not key:
            return False, "No API key provided."
        if self.required_key is not None and key != self.required_key:
            return False, "Invalid API key."
        return True, None

    def do_GET(self):
        route = self.route()
        anthropic = bool(self.headers.get("anthropic-version") or self.headers.get("x-api-key"))
        if route not in ("/models", "/key"):
            return self.send_error_json(404, "Unknown path %s" % self.path, "not_found_error", anthropic)
        ok, why = self.key_ok()
        if not ok:
            return self.send_error_json(401, why, "authentication_error", anthropic)
        if route == "/key":
            return self.send_json(200, {"data": {"label": "stand-in key", "usage": 0, "limit": None,
                                                 "limit_remaining": None, "is_free_tier": False}})
        models = ["claude-haiku-4-5-20251001", "claude-sonnet-5", "claude-opus-5", "claude-fable-5-1",
                  "gpt-5.6-luna", "gpt-5.6-terra", "gpt-6-astra", "deepseek-v4-flash", "deepseek-v4-pro"]
        if anthropic:
            return self.send_json(200, {"data": [{"type": "model", "id": m, "display_name": m,
                                                  "created_at": "2025-01-01T00:00:00Z"} for m in models],
                                        "has_more": False, "first_id": models[0], "last_id": models[-1]})
        return self.send_json(200, {"object": "list", "data": [{"id": m, "object": "model", "created": 0,
                                                                 "owned_by": "stand-in"} for m in models]})

    def do_POST(self):
        route = self.route()
        raw = self.read_body()
        anthropic = route == "/messages"
        if route not in ("/messages", "/chat/completions", "/responses"):
            return self.send_error_json(404, "Unknown path %s" % self.path, "not_found_error", anthropic)
        ok, why = self.key_ok()
        if not ok:
            return self.send_error_json(401, why, "authentication_error", anthropic)
        try:
            body = json.loads(raw.decode("utf-8"))
            if not isinstance(body, dict):
                raise ValueError("body is not a JSON object")
        except ValueError as e:
            return self.send_error_json(400, "Request body is not valid JSON: %s" % e, "invalid_request_error", anthropic)
        try:
            if route == "/messages":
                msg = anthropic_message(body)
                return self.send_sse(anthropic_events(msg)) if body.get("stream") else self.send_json(200, msg)
            if route == "/chat/completions":
                return self.send_json(200, chat_completion(body))
            resp = responses_object(body)
            return self.send_sse(responses_events(resp)) if body.get("stream") else self.send_json(200, resp)
        except ApiError as e:
            return self.send_error_json(e.status, e.message, e.kind, anthropic)


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the AI providers' HTTP APIs.")
    ap.add_argument("--port", type=int, default=0, help="port on 127.0.0.1 (0 = pick a free one)")
    ap.add_argument("--key", default=None, help="accept only this API key (default: any non-empty key)")
    args = ap.parse_args()
    Handler.required_key = args.key
    serve(Handler, args.port)


if __name__ == "__main__":
    main()
