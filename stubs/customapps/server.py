#!/usr/bin/python3
"""Custom applications web service stand-in.

The site calls the web service that hosts the custom applications (property CustomAppsWebService.Url)
through Mimerex.API.Common.CustomApps and Mimerex.API.SD.CustomApps: each operation is an HTTP POST of
its request as JSON to <address>/<operation>, answered by the result as JSON (an empty answer is the
result's default); HealthStatus makes a GET of the address. This stand-in answers those operations from
apps.json beside it: commands of the kinds general, ticket and entity (an entity command names the
entity it is for: Ticket or Object), and tabs of an entity (those of a ticket are answered as its custom views).
Running a command answers a message naming the command and what it ran for. The notices
OnTicketChanged, OnActChanged and OnActRemoved are written to the log (stderr) with the ids they carry.
A tab's page is <address>/tabs/<id>?entity=<entity>&id=<id>.

Usage: /usr/bin/python3 server.py [port]     (port: argument, else $CUSTOMAPPS_PORT, else 8701)
"""
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
ENTITIES = {1: "Ticket", 2: "Object"}          # Mimerex.API.Common.Model.CustomApps.Entity
INFORMATION, ERROR = 1, 3                      # MessageType
NOTICES = ("OnTicketChanged", "OnActChanged", "OnActRemoved")


def definition():
    with open(os.path.join(HERE, "apps.json"), encoding="utf-8") as f:
        return json.load(f)


def commands(kind):
    return [c for c in definition()["commands"] if c["kind"] == kind]


def find(kind, command_id):
    return next((c for c in commands(kind) if str(c["id"]) == str(command_id)), None)


def desc(command):                             # CommandDesc
    return command and {"id": command["id"], "name": command["name"], "icon": command["icon"], "position": command["position"]}


def ran(command, kind, person_id, what=None):  # CommandResult
    if command is None:
        return {"MessageType": ERROR, "MessageText": "There is no %s command of that id." % kind}
    return {"MessageType": INFORMATION,
            "MessageText": "%s ran%s (person %s)." % (command["name"], " for " + what if what else "", person_id)}


class Handler(BaseHTTPRequestHandler):
    def tabs(self, entity, entity_id):
        return [dict(t, Url="http://%s/tabs/%s?entity=%s&id=%s" % (self.headers["Host"], t["id"], entity, entity_id))
                for t in definition()["tabs"] if t["entity"] == entity]

    def answer(self, status, body, kind="application/json"):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        tab = next((t for t in definition()["tabs"] if url.path == "/tabs/%s" % t["id"]), None)
        if tab is None:
            return self.answer(200, "Custom applications web service stand-in\n", "text/plain")
        query = parse_qs(url.query)
        self.answer(200, "<p>%s of %s %s</p>\n" % (tab["name"], query.get("entity", ["?"])[0], query.get("id", ["?"])[0]), "text/html")

    def do_POST(self):
        operation = self.path.strip("/")
        r = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        person = r.get("PersonId")
        if operation in NOTICES:
            self.log_message("%s %s", operation, " ".join("%s=%s" % field for field in r.items()))
            return self.answer(200, "")
        if operation == "CustomGeneralCommands":
            result = [desc(c) for c in commands("general")]
        elif operation == "GetGeneralCommand":
            result = desc(find("general", r.get("CommandId")))
        elif operation == "RunCustomGeneralCommand":
            result = ran(find("general", r.get("CommandId")), "general", person)
        elif operation == "TicketCustomCommands":
            result = [desc(c) for c in commands("ticket")]
        elif operation == "GetCommand":
            result = desc(find("ticket", r.get("CommandId")))
        elif operation == "RunTicketCustomCommand":
            result = ran(find("ticket", r.get("CommandId")), "ticket", person, "ticket %s" % r.get("TicketId"))
        elif operation == "GetTicketCustomViews":
            result = [{"id": t["id"], "name": t["name"], "Url": t["Url"]} for t in self.tabs("Ticket", r.get("TicketId"))]
        elif operation == "GetEntityCustomCommands":
            result = [{"Id": str(c["id"]), "Name": c["name"], "Icon": c["icon"], "Position": c["position"], "Entity": c["entity"]}
                      for c in commands("entity") if c["entity"] == ENTITIES.get(r.get("Entity"))]
        elif operation == "GetEntityCustomTabs":
            entity = ENTITIES.get(r.get("Entity"))     # a ticket's tabs go out as its custom views
            result = [{"Id": str(t["id"]), "Name": t["name"], "Url": t["Url"]} for t in self.tabs(entity, r.get("EntityId")) if entity != "Ticket"]
        elif operation == "RunEntityCustomCommand":
            command = find("entity", r.get("CommandId"))
            result = ran(command, "entity", person, command and "%s %s" % (command["entity"], r.get("EntityId")))
        else:
            return self.answer(404, json.dumps({"error": "unknown operation " + operation}))
        self.answer(200, json.dumps(result))


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("CUSTOMAPPS_PORT", "8701"))
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
