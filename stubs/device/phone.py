#!/usr/bin/env python3
"""Stand-in for the phone's backup service: an XML-RPC server on 127.0.0.1 that keeps the phone's
data (a JSON file) in memory and announces itself in the DNS-SD stand-in's registry folder.

    python3 stubs/device/phone.py DATA.json [--name NAME] [--proto N]
"""
import argparse
import datetime
import json
import os
import random
import signal
import sys
import tempfile
from xmlrpc.server import SimpleXMLRPCServer

parser = argparse.ArgumentParser()
parser.add_argument("data")
parser.add_argument("--name", default="Phone")
parser.add_argument("--proto", type=int, default=1)
args = parser.parse_args()

with open(args.data, encoding="utf-8") as f:
    data = json.load(f)


def dated(item):
    return dict(item, date=datetime.datetime.fromisoformat(item["date"]))


units = data["units"]
comments = [dated(c) for c in data["comments"]]
medicines = [dict(m, entries=[dated(e) for e in m["entries"]]) for m in data["medicines"]]
paired = set()
pairing = {"code": None}
server = SimpleXMLRPCServer(("127.0.0.1", 0), logRequests=False, use_builtin_types=True)


def prepare_pairing():
    pairing["code"] = random.randint(1000, 9999)
    print("Pairing code:", pairing["code"], flush=True)
    return True


def pair_with_me(code, guid):
    if pairing["code"] is None or code != pairing["code"]:
        return False
    paired.add(guid)
    return True


def success(items):
    return {"success": True, "data": items}


def get_medicines():
    keys = ("comment", "defaultDosis", "inactive", "name", "unit")
    return success([dict({k: m[k] for k in keys}, numEntries=len(m["entries"])) for m in medicines])


def begin_restore(meds):
    medicines[:] = [dict(m, entries=[]) for m in meds]
    comments.clear()
    return True


def paired_only(method, refusal):
    return lambda guid, *rest: method(*rest) if guid in paired else refusal


empty = {"success": False, "data": []}
server.register_function(lambda: args.proto, "protoVersion")
server.register_function(prepare_pairing, "preparePairing")
server.register_function(pair_with_me, "pairWithMe:myUnique:")
server.register_function(lambda guid: guid in paired, "areYouPairedWIthMe:")
for name, method, refusal in [
        ("beginBackup:", lambda: True, False),
        ("getUnits:", lambda: success(units), empty),
        ("getComments:startAt:", lambda start: success(comments[start:start + 10]), empty),
        ("getMedicines:", get_medicines, empty),
        ("getMedicineData:medicine:startAt:", lambda i, start: success(medicines[i]["entries"][start:start + 10]), empty),
        ("endBackup:", lambda: True, False),
        ("beginRestore:withMedicines:", begin_restore, False),
        ("RestoreEntries:forMedicine:entries:", lambda i, entries: medicines[i]["entries"].extend(entries) or True, False),
        ("RestoreComments:comments:", lambda items: comments.extend(items) or True, False),
        ("endRestore:", lambda: True, False)]:
    server.register_function(paired_only(method, refusal), name)

folder = os.path.join(tempfile.gettempdir(), "zeroconf", "_medlogbackup._tcp")
os.makedirs(folder, exist_ok=True)
entry = os.path.join(folder, args.name)
port = server.server_address[1]
with open(entry, "w") as f:
    f.write("127.0.0.1 %d\n" % port)
print(args.name, port, flush=True)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
    server.serve_forever()
except KeyboardInterrupt:
    pass
finally:
    os.remove(entry)
