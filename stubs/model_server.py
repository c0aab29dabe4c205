#!/usr/bin/env python3
"""Stands in for the outside LLM server (an Ollama-style chat API) that the AIMX bot posts to at
http://127.0.0.1:11434/api/chat. It answers each request from the messages it receives, in the
shape Program.ModelAnswerAsync reads: {"message": {"role": "assistant", "content": "..."}}.
Start: python3 stubs/model_server.py [port]   (default 11434, loopback only)."""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def answer(request):
    messages = [m for m in request.get("messages", []) if isinstance(m, dict)]
    users = [str(m.get("content", "")) for m in messages if m.get("role") == "user"]
    prompt = users[-1] if users else ""
    earlier = len([m for m in messages if m.get("role") in ("user", "assistant")]) - 1
    # The bot sends "Approved excerpt: ...\nQuestion: ..." when a guide matches the question.
    if prompt.startswith("Approved excerpt: ") and "\nQuestion: " in prompt:
        excerpt, question = prompt[len("Approved excerpt: "):].split("\nQuestion: ", 1)
        text = f"{excerpt.strip()} That is what the room guide says about: {question.strip()}"
    else:
        text = f"You asked: {prompt.strip()}"
    if earlier > 0:
        text += f" ({earlier} earlier messages in this conversation.)"
    return {"model": request.get("model", ""), "message": {"role": "assistant", "content": text}, "done": True}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api/chat":
            self.send_error(404)
            return
        try:
            body = json.loads(self.read_body() or b"{}")
            reply = json.dumps(answer(body)).encode()
        except (ValueError, AttributeError):
            self.send_error(400, "Expected a JSON chat request.")
            return
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(reply)))
        self.end_headers()
        self.wfile.write(reply)

    def read_body(self):
        # .NET's PostAsJsonAsync sends the body chunked, without a Content-Length.
        if "chunked" not in self.headers.get("Transfer-Encoding", "").lower():
            return self.rfile.read(int(self.headers.get("Content-Length", "0")))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

    def log_message(self, format, *args):
        sys.stderr.write("model stand-in: " + format % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 11434
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
