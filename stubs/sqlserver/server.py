#!/usr/bin/python3
"""SQL Server stand-in: a small TDS 7.4 server over PostgreSQL.

SQL Server can't run on this machine. This server speaks enough TDS for the two clients the code
uses (Microsoft.Data.SqlClient's netstandard2.0 build and Mono's System.Data.SqlClient): PRELOGIN
(encryption not supported, so connection strings need Encrypt=False), a SQL login (LOGIN7; the
user name and password are those of the PostgreSQL role, the database that of PostgreSQL), SQL
batches, RPC calls of sp_executesql with parameters and of stored procedures by name (run as the
PostgreSQL function of that name, parameters passed by name without '@'), transactions (TDS
transaction manager requests and BEGIN TRAN/COMMIT/ROLLBACK in batches) and connection reset of
pooled connections. Each T-SQL statement is translated to PostgreSQL by tsql.py (sqlglot) and run on
a local PostgreSQL through psycopg; every row comes from PostgreSQL. PostgreSQL errors go back as
TDS ERROR tokens of class 16 (a SqlException); the connection stays usable.

Usage: /usr/bin/python3 server.py [port]     (port: argument, else $SQLSERVER_PORT, else 1433)
PostgreSQL: $PGHOST (default 127.0.0.1), $PGPORT (default 5432).
Column names of `SELECT *` are spelled as in the schema files in $SQLSERVER_SCHEMA_DIR (default
001_MimerexServiceDeskServiceDeskWeb/src/App_Data/Database of this repository).
T-SQL `bit` is PostgreSQL smallint (see tsql.py): every smallint column goes back as TDS BIT.
Batches may hold several statements (several result sets), DECLARE/SET/SELECT @v = ..., IF ...
[ELSE ...] and WHILE with BEGIN ... END blocks, cursors (DECLARE c CURSOR FOR, OPEN, FETCH NEXT ...
INTO, @@FETCH_STATUS, CLOSE, DEALLOCATE) and temp tables #t (PostgreSQL temp tables of the session).
Not supported: encryption, integrated security, TRY/CATCH, table variables, output parameters, MARS.
"""
import datetime
import decimal
import glob
import os
import re
import socketserver
import struct
import sys
import uuid

import psycopg
import psycopg.sql

import tsql

SCHEMA_DIR = tsql.SCHEMA_DIR
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])          # SQL_Latin1_General_CP1_CI_AS
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
CURCMD = {"SELECT": 0xC1, "INSERT": 0xC3, "DELETE": 0xC4, "UPDATE": 0xC5, "MERGE": 0x117}
# sys.dm_exec_describe_first_result_set(@query, ...) in a statement, and the SQL Server type
# (sys.types: system_type_id) of a PostgreSQL column type (oid); other types are nvarchar (231).
DESCRIBE = re.compile(r"sys\s*\.\s*dm_exec_describe_first_result_set\s*\(\s*(@\w+)[^)]*\)", re.I)
TYPE_IDS = {23: 56, 20: 127, 21: 104, 16: 104, 1114: 61, 1184: 61, 1082: 61, 1083: 41, 1700: 108, 701: 62,
            700: 59, 17: 165, 2950: 36}
PG_ERRORS = {"23505": 2627, "23503": 547, "23502": 515, "42P01": 208, "42703": 207, "42883": 195,
             "22012": 8134, "22P02": 245}


def load_case_map():
    """lower-case name -> name as the schema files spell it; and every lower-case word of the files."""
    names, words = {}, set()
    for path in sorted(glob.glob(os.path.join(SCHEMA_DIR, "*.sql"))):
        with open(path, encoding="utf-8") as f:
            for word in re.findall(r"[A-Za-z_][A-Za-z0-9_]*", f.read()):
                words.add(word.lower())
                if word != word.lower():
                    names.setdefault(word.lower(), word)
    return names, words


CASE_MAP, SCHEMA_WORDS = load_case_map()


# ---------------------------------------------------------------- byte helpers

def us(s):          # US_VARCHAR
    b = s.encode("utf-16-le")
    return struct.pack("<H", len(s)) + b


def bs(s):          # B_VARCHAR
    return bytes([len(s)]) + s.encode("utf-16-le")


class Reader:
    def __init__(self, data, pos=0):
        self.data, self.pos = data, pos

    def take(self, n):
        b = self.data[self.pos:self.pos + n]
        if len(b) < n:
            raise ValueError("truncated TDS message")
        self.pos += n
        return b

    def u8(self):
        return self.take(1)[0]

    def u16(self):
        return struct.unpack("<H", self.take(2))[0]

    def u32(self):
        return struct.unpack("<I", self.take(4))[0]

    def text(self, chars):
        return self.take(chars * 2).decode("utf-16-le")

    def more(self):
        return self.pos < len(self.data)


def skip_all_headers(r):
    total = struct.unpack("<I", r.data[r.pos:r.pos + 4])[0]
    r.pos += total


# ---------------------------------------------------------------- TDS values in (RPC parameters)

def _le_int(b, signed=True):
    return int.from_bytes(b, "little", signed=signed)


def _date(b):
    return datetime.date(1, 1, 1) + datetime.timedelta(days=_le_int(b, False))


def _time(b, scale):
    ticks = _le_int(b, False) * 10 ** (7 - scale)           # 100 ns units
    return (datetime.datetime.min + datetime.timedelta(microseconds=ticks // 10)).time()


def read_type_info(r):
    t = r.u8()
    info = {"type": t}
    if t in (0x30, 0x32, 0x34, 0x38, 0x7F, 0x3A, 0x3B, 0x3C, 0x3D, 0x3E, 0x7A, 0x1F):
        info["fixed"] = {0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x7F: 8, 0x3A: 4, 0x3B: 4, 0x3C: 8,
                         0x3D: 8, 0x3E: 8, 0x7A: 4, 0x1F: 0}[t]
    elif t == 0x28:                                     # DATEN
        pass
    elif t in (0x29, 0x2A, 0x2B):                       # TIMEN, DATETIME2N, DATETIMEOFFSETN
        info["scale"] = r.u8()
    elif t in (0x6A, 0x6C, 0x37, 0x3F):                 # DECIMALN, NUMERICN
        info["len"], info["precision"], info["scale"] = r.u8(), r.u8(), r.u8()
    elif t in (0x24, 0x26, 0x68, 0x6D, 0x6E, 0x6F):     # GUID, INTN, BITN, FLTN, MONEYN, DATETIMN
        info["len"] = r.u8()
    elif t in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):     # var/char, binary, nvar/nchar
        info["len"] = r.u16()
        if t in (0xA7, 0xAF, 0xE7, 0xEF):
            r.take(5)
    elif t in (0x22, 0x23, 0x63):                       # IMAGE, TEXT, NTEXT
        info["len"] = r.u32()
        if t != 0x22:
            r.take(5)
        info["long"] = True
    else:
        raise tsql.TsqlError("TDS type 0x%02X is not supported by the stand-in" % t)
    return info


def read_value(r, info):
    t = info["type"]
    if "fixed" in info:
        raw = r.take(info["fixed"])
        if t == 0x1F:
            return None
        return decode_fixed(t, raw)
    if info.get("long"):
        n = r.u32()                                     # parameters carry no text pointer
        if n == 0xFFFFFFFF:
            return None
        raw = r.take(n)
        return raw if t == 0x22 else raw.decode("utf-16-le" if t == 0x63 else "cp1252")
    if t in (0xA5, 0xA7, 0xAD, 0xAF, 0xE7, 0xEF):
        if info["len"] == 0xFFFF:                       # PLP
            total = struct.unpack("<Q", r.take(8))[0]
            if total == 0xFFFFFFFFFFFFFFFF:
                return None
            chunks = []
            while True:
                n = r.u32()
                if n == 0:
                    break
                chunks.append(r.take(n))
            raw = b"".join(chunks)
        else:
            n = r.u16()
            if n == 0xFFFF:
                return None
            raw = r.take(n)
        if t in (0xE7, 0xEF):
            return raw.decode("utf-16-le")
        if t in (0xA7, 0xAF):
            return raw.decode("cp1252")
        return raw
    if t == 0x28:
        n = r.u8()
        return None if n == 0 else _date(r.take(n))
    n = r.u8()
    if n == 0:
        return None
    raw = r.take(n)
    if t in (0x29, 0x2A, 0x2B):
        s = info["scale"]
        tl = 3 if s <= 2 else 4 if s <= 4 else 5
        tm = _time(raw[:tl], s)
        if t == 0x29:
            return tm
        dt = datetime.datetime.combine(_date(raw[tl:tl + 3]), tm)
        if t == 0x2B:
            off = datetime.timedelta(minutes=_le_int(raw[tl + 3:tl + 5]))
            return (dt + off).replace(tzinfo=datetime.timezone(off))
        return dt
    if t in (0x6A, 0x6C, 0x37, 0x3F):
        v = decimal.Decimal(_le_int(raw[1:], False)).scaleb(-info["scale"])
        return v if raw[0] == 1 else -v
    if t == 0x24:
        return uuid.UUID(bytes_le=raw)
    fixed = {0x26: {1: 0x30, 2: 0x34, 4: 0x38, 8: 0x7F}, 0x68: {1: 0x32}, 0x6D: {4: 0x3B, 8: 0x3E},
             0x6E: {4: 0x7A, 8: 0x3C}, 0x6F: {4: 0x3A, 8: 0x3D}}[t][n]
    return decode_fixed(fixed, raw)


def decode_fixed(t, raw):
    if t == 0x30:
        return raw[0]
    if t == 0x32:
        return bool(raw[0])
    if t in (0x34, 0x38, 0x7F):
        return _le_int(raw)
    if t == 0x3B:
        return struct.unpack("<f", raw)[0]
    if t == 0x3E:
        return struct.unpack("<d", raw)[0]
    if t == 0x3C:
        return decimal.Decimal((_le_int(raw[:4]) << 32) + _le_int(raw[4:], False)).scaleb(-4)
    if t == 0x7A:
        return decimal.Decimal(_le_int(raw)).scaleb(-4)
    if t == 0x3D:
        days, ticks = _le_int(raw[:4]), _le_int(raw[4:], False)
        return datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, milliseconds=int(ticks / 0.3 + 0.5))
    if t == 0x3A:
        days, mins = struct.unpack("<HH", raw)
        return datetime.datetime(1900, 1, 1) + datetime.timedelta(days=days, minutes=mins)
    raise tsql.TsqlError("TDS type 0x%02X is not supported by the stand-in" % t)


# ---------------------------------------------------------------- result sets out

OID_BIT = (16, 21)                 # bool, smallint (the stand-in's bit)
OID_INT = {23: 4, 20: 8}
OID_FLOAT = {700: 4, 701: 8}


def column_type(col, values):
    """(TYPE_INFO bytes, encoder) for one result column, from its PostgreSQL type."""
    oid = col.type_code
    if oid in OID_BIT:
        return b"\x68\x01", lambda v: b"\x00" if v is None else b"\x01" + bytes([1 if v else 0])
    if oid in OID_INT:
        n = OID_INT[oid]
        return bytes([0x26, n]), lambda v: b"\x00" if v is None else bytes([n]) + int(v).to_bytes(n, "little", signed=True)
    if oid in OID_FLOAT:
        n = OID_FLOAT[oid]
        f = "<f" if n == 4 else "<d"
        return bytes([0x6D, n]), lambda v: b"\x00" if v is None else bytes([n]) + struct.pack(f, v)
    if oid in (1700, 790):                              # numeric, money
        scale = col.scale if col.scale is not None else max(
            [max(0, -v.as_tuple().exponent) for v in values if v is not None and v.is_finite()] or [0])
        scale = min(scale, 38)

        def dec(v):
            if v is None:
                return b"\x00"
            n = int(decimal.Decimal(v).scaleb(scale).to_integral_value(decimal.ROUND_HALF_UP))
            return b"\x11" + (b"\x01" if n >= 0 else b"\x00") + abs(n).to_bytes(16, "little")
        return bytes([0x6C, 17, 38, scale]), dec
    if oid == 2950:                                     # uuid
        return b"\x24\x10", lambda v: b"\x00" if v is None else b"\x10" + v.bytes_le
    if oid == 1114:                                     # timestamp -> datetime2(7)
        return b"\x2A\x07", lambda v: b"\x00" if v is None else b"\x08" + _dt2(v)
    if oid == 1184:                                     # timestamptz -> datetimeoffset(7)
        def dto(v):
            if v is None:
                return b"\x00"
            off = int(v.utcoffset().total_seconds() // 60)
            return b"\x0A" + _dt2(v.astimezone(datetime.timezone.utc).replace(tzinfo=None)) + struct.pack("<h", off)
        return b"\x2B\x07", dto
    if oid == 1082:                                     # date
        return b"\x28", lambda v: b"\x00" if v is None else b"\x03" + (v.toordinal() - 1).to_bytes(3, "little")
    if oid == 1083:                                     # time -> time(7)
        return b"\x29\x07", lambda v: b"\x00" if v is None else b"\x05" + _ticks(v).to_bytes(5, "little")
    if oid == 17:                                       # bytea -> varbinary
        if all(v is None or len(v) <= 8000 for v in values):
            return b"\xA5\x40\x1F", lambda v: b"\xFF\xFF" if v is None else _ushort_bytes(bytes(v))
        return b"\xA5\xFF\xFF", lambda v: _plp(None if v is None else bytes(v))
    if oid == 2278:                                     # void (a function returning nothing)
        return None, None
    # text, varchar, citext and anything else: nvarchar, the value as text
    texts = [None if v is None else v if isinstance(v, str) else str(v) for v in values]
    if all(v is None or len(v) <= 4000 for v in texts):
        return b"\xE7\x40\x1F" + COLLATION, lambda v: b"\xFF\xFF" if v is None else _ushort_bytes(str(v).encode("utf-16-le"))
    return b"\xE7\xFF\xFF" + COLLATION, lambda v: _plp(None if v is None else (v if isinstance(v, str) else str(v)).encode("utf-16-le"))


def _ticks(t):
    return ((t.hour * 60 + t.minute) * 60 + t.second) * 10_000_000 + t.microsecond * 10


def _dt2(v):
    if not isinstance(v, datetime.datetime):
        v = datetime.datetime.combine(v, datetime.time())
    return _ticks(v.time()).to_bytes(5, "little") + (v.date().toordinal() - 1).to_bytes(3, "little")


def _ushort_bytes(b):
    return struct.pack("<H", len(b)) + b


def _plp(b):
    if b is None:
        return b"\xFF" * 8
    out = struct.pack("<Q", len(b))
    if b:
        out += struct.pack("<I", len(b)) + b
    return out + b"\x00\x00\x00\x00"


# ---------------------------------------------------------------- response tokens

class Response:
    """Tokens of one response; DONE tokens get DONE_MORE except the last."""

    def __init__(self, done_token=0xFD):
        self.parts, self.done_token = [], done_token

    def add(self, b):
        self.parts.append(b)

    def done(self, status=0, cmd=0, count=0, token=None):
        self.parts.append(["done", token or self.done_token, status, cmd, count])

    def env(self, typ, new, old):
        body = bytes([typ]) + new + old
        self.add(b"\xE3" + struct.pack("<H", len(body)) + body)

    def error(self, number, message, cls=16, state=1):
        body = (struct.pack("<iBB", number, state, cls) + us(message[:4000]) + bs("sqlserver-standin")
                + bs("") + struct.pack("<i", 1))
        self.add(b"\xAA" + struct.pack("<H", len(body)) + body)

    def result(self, names, cols, rows):
        types = [column_type(c, [r[i] for r in rows]) for i, c in enumerate(cols)]
        keep = [i for i, (ti, _) in enumerate(types) if ti is not None]
        if not keep:
            return False
        meta = b"\x81" + struct.pack("<H", len(keep))
        for i in keep:
            meta += struct.pack("<IH", 0, 0x0001) + types[i][0] + bs(names[i][:128])
        self.add(meta)
        for r in rows:
            self.add(b"\xD1" + b"".join(types[i][1](r[i]) for i in keep))
        return True

    def bytes(self, final_token=None):
        if not self.parts or not isinstance(self.parts[-1], list):
            self.done(token=final_token)
        dones = [p for p in self.parts if isinstance(p, list)]
        out = []
        for p in self.parts:
            if isinstance(p, list):
                _, tok, status, cmd, count = p
                if p is not dones[-1]:
                    status |= DONE_MORE
                out.append(bytes([tok]) + struct.pack("<HHQ", status, cmd, count))
            else:
                out.append(p)
        return b"".join(out)


# ---------------------------------------------------------------- one client connection

class Session(socketserver.BaseRequestHandler):
    def setup(self):
        self.packet_size, self.packet_id, self.pg, self.tran, self.tran_seq = 4096, 1, None, 0, 0

    # -- packets
    def read_message(self):
        data, first_status, typ = b"", None, None
        while True:
            head = self._recv(8)
            if head is None:
                return None, None, None
            typ, status, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
            first_status = status if first_status is None else first_status
            data += self._recv(length - 8) or b""
            if status & 0x01:
                return typ, first_status, data

    def _recv(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                return None
            buf += chunk
        return buf

    def send(self, payload, typ=0x04):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b""]
        for i, c in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", typ, 1 if last else 0, len(c) + 8, 0,
                                             self.packet_id % 256, 0) + c)
            self.packet_id += 1

    # -- the conversation
    def handle(self):
        try:
            while True:
                typ, status, data = self.read_message()
                if typ is None:
                    return
                if typ == 0x12:
                    self.send(prelogin_reply())
                elif typ == 0x10:
                    if not self.login(data):
                        return
                elif typ == 0x06:                       # attention: the request has already ended
                    self.send(struct.pack("<BHHQ", 0xFD, DONE_ATTN, 0, 0))
                else:
                    if status & 0x08:
                        self.reset()
                    try:
                        reply = self.request_reply(typ, data)
                    except Exception as e:              # a fault of the stand-in: report, keep going
                        out = Response()
                        out.error(50000, "SQL Server stand-in: %s: %s" % (type(e).__name__, e))
                        out.done(DONE_ERROR)
                        reply = out.bytes()
                        print("request failed:", repr(e), file=sys.stderr, flush=True)
                    self.send(reply)
        except (ConnectionError, OSError):
            pass
        finally:
            if self.pg is not None:
                self.pg.close()

    def login(self, data):
        def field(off):
            o, n = struct.unpack("<HH", data[off:off + 4])
            return data[o:o + 2 * n]
        self.packet_size = max(512, min(32767, struct.unpack("<I", data[8:12])[0] or 4096))
        user = field(40).decode("utf-16-le")
        pw = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or os.environ.get("SQLSERVER_DATABASE", user)
        out = Response()
        try:
            self.pg = psycopg.connect(host=os.environ.get("PGHOST", "127.0.0.1"), port=os.environ.get("PGPORT", "5432"),
                                      user=user, password=pw, dbname=database, autocommit=True, prepare_threshold=None)
        except psycopg.Error as e:
            out.error(18456, "Login failed for user '%s'. %s" % (user, str(e).strip().splitlines()[0]), cls=14)
            out.done(DONE_ERROR)
            self.send(out.bytes())
            return False
        out.env(1, bs(database), bs("master"))
        out.env(2, bs("us_english"), bs(""))
        out.env(7, bytes([5]) + COLLATION, b"\x00")
        out.env(4, bs(str(self.packet_size)), bs("4096"))
        prog = "Microsoft SQL Server"
        body = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + bs(prog) + bytes([15, 0, 0x07, 0xD0])
        out.add(b"\xAD" + struct.pack("<H", len(body)) + body)
        out.done()
        self.send(out.bytes())
        return True

    def reset(self):
        """Reset of a pooled connection: end its transaction, drop its session state."""
        if self.tran:
            self.pg.execute("ROLLBACK")
            self.tran = 0
        self.pg.execute("DISCARD ALL")

    def request_reply(self, typ, data):
        r = Reader(data)
        skip_all_headers(r)
        if typ == 0x01:
            out = Response()
            self.run_batch(r.text((len(data) - r.pos) // 2), {}, out)
            return out.bytes()
        if typ == 0x03:
            return self.rpc(r)
        if typ == 0x0E:
            return self.transaction_request(r)
        out = Response()
        out.error(50000, "TDS message type 0x%02X is not supported by the stand-in" % typ)
        out.done(DONE_ERROR)
        return out.bytes()

    # -- transactions
    def begin(self, out, isolation=None):
        if self.tran:
            return
        levels = {1: "READ UNCOMMITTED", 2: "READ COMMITTED", 3: "REPEATABLE READ", 4: "SERIALIZABLE",
                  5: "REPEATABLE READ"}
        self.pg.execute("BEGIN" + (" ISOLATION LEVEL " + levels[isolation] if isolation in levels else ""))
        self.tran_seq += 1
        self.tran = self.tran_seq
        out.env(8, b"\x08" + struct.pack("<Q", self.tran), b"\x00")

    def end(self, out, commit):
        if not self.tran:
            if not commit:
                out.error(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.")
            return
        self.pg.execute("COMMIT" if commit else "ROLLBACK")
        out.env(9 if commit else 10, b"\x00", b"\x08" + struct.pack("<Q", self.tran))
        self.tran = 0

    def transaction_request(self, r):
        out = Response()
        kind = r.u16()
        if kind == 5:                                   # TM_BEGIN_XACT
            self.begin(out, r.u8())
        elif kind in (7, 8):                            # TM_COMMIT_XACT, TM_ROLLBACK_XACT
            r.take(r.u8() * 2)                          # transaction name
            again = r.u8() if r.more() else 0
            self.end(out, kind == 7)
            if again & 0x01:
                self.begin(out, r.u8() if r.more() else None)
        else:
            out.error(50000, "Transaction request %d is not supported by the stand-in" % kind)
        out.done()
        return out.bytes()

    # -- statements
    def run_batch(self, text, params, out, inproc=False, types=None):
        values, types = dict(params), dict(types or {})
        declared, opened, loops = {}, {}, []   # cursors: name -> SELECT tokens, rows not fetched yet
        tok = 0xFF if inproc else 0xFD
        try:
            stmts, i = tsql.split(text), 0
            while i < len(stmts) or loops:
                if loops and i == loops[-1][1]:         # the end of a WHILE's body: test again
                    i = loops.pop()[0]
                toks, i = stmts[i], i + 1
                values["@@trancount"] = 1 if self.tran else 0
                st = tsql.translate(self.describe(toks, values, types), values, types, CASE_MAP)
                ctl = tsql.control(toks)
                if ctl == "else":                       # reached after a true IF's body
                    i = skip(stmts, i)
                if ctl in ("if", "while"):
                    self.execute(st, values, out, tok)
                    if values["@@if"] and ctl == "while":
                        loops.append((i - 1, skip(stmts, i)))
                    elif not values["@@if"]:
                        i = skip(stmts, i)
                        if ctl == "if" and i < len(stmts) and tsql.control(stmts[i]) == "else":
                            i += 1
                    continue
                if st.kind == "noop":
                    continue
                if st.kind == "begin":
                    self.begin(out)
                elif st.kind in ("commit", "rollback"):
                    self.end(out, st.kind == "commit")
                elif st.kind == "declare":
                    for name, typ, init in st.decls:
                        values[name], types[name] = None, typ
                        if init is not None:
                            st2 = tsql.translate(tsql.lex("SET %s = %s" % (name, init)), values, types, CASE_MAP)
                            self.execute(st2, values, out, tok)
                elif st.kind == "cursor":
                    declared[st.cursor] = st.decls
                elif st.kind == "open":                 # the rows as of OPEN, with the variables then
                    opened[st.cursor] = self.run(tsql.translate(declared[st.cursor], values, types, CASE_MAP).pg)[1]
                elif st.kind == "fetch":
                    rows = opened[st.cursor]
                    values["@@fetch_status"] = 0 if rows else -1
                    if rows:
                        values.update(zip(st.assign, rows.pop(0)))
                elif st.kind == "close":
                    opened.pop(st.cursor, None)
                else:
                    self.execute(st, values, out, tok)
            return True
        except tsql.TsqlError as e:
            out.error(e.number, str(e))
        except psycopg.Error as e:
            diag = e.diag
            out.error(PG_ERRORS.get(diag.sqlstate, 50000), diag.message_primary or str(e))
        out.done(DONE_ERROR, token=tok)
        return False

    def describe(self, toks, values, types):
        """sys.dm_exec_describe_first_result_set(@query, ...) becomes the rows it gives: the columns
        (name, system_type_id, column_ordinal) of the first statement of the text in @query, found by
        running it for no rows with the batch's values; a fault in it gives one row with error_state
        and error_message."""
        text = tsql.text_of(toks)
        m = DESCRIBE.search(text)
        if not m:
            return toks
        row = "SELECT %s AS name, %s AS system_type_id, %d AS column_ordinal, %s AS error_state, %s AS error_message"
        try:
            st = tsql.translate(tsql.split(values.get(m.group(1).lower()) or "")[0], values, types, CASE_MAP)
            desc = self.run("SELECT * FROM (%s) AS q LIMIT 0" % st.pg.strip().rstrip(";"))[0]
            names = tsql.column_names(st.names, [c.name for c in desc], {**CASE_MAP, **st.spelling})
            rows = [row % (tsql.literal(n), TYPE_IDS.get(c.type_code, 231), i + 1, "CAST(NULL AS INT)", "CAST(NULL AS NVARCHAR(MAX))")
                    for i, (n, c) in enumerate(zip(names, desc))]
        except (tsql.TsqlError, psycopg.Error, IndexError) as e:
            message = e.diag.message_primary if isinstance(e, psycopg.Error) else str(e) or "Incorrect syntax."
            rows = [row % ("CAST(NULL AS NVARCHAR(MAX))", "CAST(NULL AS INT)", 0, 1, tsql.literal(message))]
        return tsql.lex(text[:m.start()] + "(" + " UNION ALL ".join(rows) + ")" + text[m.end():])

    def spell_added(self, names):
        """Columns added at run time (custom columns: spCustomColumn_Add) keep the spelling they were
        added with, which tColumn holds: it goes into CASE_MAP; a name looked up is not looked up again."""
        if not names:
            return
        SCHEMA_WORDS.update(names)
        try:
            rows = self.run("SELECT scolumn FROM tcolumn WHERE LOWER(scolumn) IN (%s)"
                            % ", ".join("'%s'" % n.replace("'", "''") for n in names))[1]
        except psycopg.Error:
            return
        CASE_MAP.update((name.lower(), name) for (name,) in rows)

    def run(self, pg):
        """Runs PostgreSQL text: (description, rows, row count). In a transaction an error undoes the
        statement, not the transaction."""
        cur = self.pg.cursor()
        if self.tran:
            cur.execute("SAVEPOINT stmt")
        try:
            cur.execute(pg)
            desc, rows = cur.description, cur.fetchall() if cur.description else None
            count = len(rows) if rows is not None else max(cur.rowcount, 0)
        except psycopg.Error:
            if self.tran:
                cur.execute("ROLLBACK TO SAVEPOINT stmt")
            raise
        if self.tran:
            cur.execute("RELEASE SAVEPOINT stmt")
        return desc, rows, count

    def execute(self, st, values, out, tok):
        desc, rows, count = self.run(st.pg)
        values["@@rowcount"] = count
        if st.assign:
            if rows:
                values.update(zip(st.assign, rows[-1]))
            return
        if rows is not None:
            self.spell_added([c.name for c in desc if c.name not in SCHEMA_WORDS])
            names = tsql.column_names(st.names, [c.name for c in desc], {**CASE_MAP, **st.spelling})
            if not out.result(names, desc, rows):
                out.done(0, CURCMD.get(st.verb, 0), 0, token=tok)
                return
        if st.verb:
            out.done(DONE_COUNT, CURCMD[st.verb], count, token=tok)
        elif rows is not None:
            out.done(DONE_COUNT, CURCMD["SELECT"], count, token=tok)

    # -- RPC: sp_executesql and stored procedures
    def rpc(self, r):
        out = Response(0xFF)
        while r.more():
            n = r.u16()
            name = {10: "sp_executesql"}.get(r.u16(), "proc#") if n == 0xFFFF else r.text(n)
            r.u16()                                     # option flags
            params = []
            while r.more() and r.data[r.pos] not in (0x80, 0xFF):
                pname = r.text(r.u8())
                r.u8()                                  # status flags
                try:
                    info = read_type_info(r)
                except tsql.TsqlError as e:
                    out.error(e.number, str(e))
                    out.done(DONE_ERROR, token=0xFE)
                    return out.bytes()
                params.append((pname, read_value(r, info)))
            if r.more():
                r.u8()
            ok = self.call(name, params, out)
            if ok:
                out.add(b"\x79" + struct.pack("<i", 0))  # RETURNSTATUS
            out.done(0 if ok else DONE_ERROR, token=0xFE)
        return out.bytes()

    def call(self, name, params, out):
        if name.lower() == "sp_executesql":
            text = params[0][1] if params else ""
            values = {p.lower(): v for p, v in params[2:]}
            types = tsql.parameter_types(params[1][1] or "") if len(params) > 1 else {}
            return self.run_batch(text, values, out, inproc=True, types=types)
        proc = ".".join(p.strip("[]\"") for p in name.split(".")).lower()
        if proc.startswith("dbo."):
            proc = proc[4:]
        args = [(p.lstrip("@").lower(), v) for p, v in params]
        sql = psycopg.sql.SQL("SELECT * FROM {}({})").format(
            psycopg.sql.Identifier(*proc.split(".")),
            psycopg.sql.SQL(", ").join(psycopg.sql.SQL("{} => {}").format(psycopg.sql.Identifier(a), psycopg.sql.Literal(v))
                                       for a, v in args))
        st = tsql.Statement("sql", sql.as_string(self.pg), None, "SELECT")
        try:
            self.execute(st, {}, out, 0xFF)
            return True
        except psycopg.Error as e:
            out.error(PG_ERRORS.get(e.diag.sqlstate, 50000), e.diag.message_primary or str(e))
            return False


def skip(stmts, i):
    """The index after the statement at i: one statement, BEGIN ... END, or IF with its ELSE."""
    ctl = tsql.control(stmts[i]) if i < len(stmts) else None
    if ctl == "block":
        depth = 0
        while i < len(stmts):
            c = tsql.control(stmts[i])
            depth += (c == "block") - (c == "end")
            i += 1
            if depth == 0:
                return i
        return i
    if ctl == "if":
        i = skip(stmts, i + 1)
        if i < len(stmts) and tsql.control(stmts[i]) == "else":
            i = skip(stmts, i + 1)
        return i
    return i + 1


def prelogin_reply():
    opts = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])),  # VERSION 15.0.2000
            (0x01, b"\x02"),                            # ENCRYPTION: not supported
            (0x02, b"\x00"),                            # INSTOPT
            (0x03, b""),                                # THREADID
            (0x04, b"\x00")]                            # MARS off
    head_len = 5 * len(opts) + 1
    head, body = b"", b""
    for tok, val in opts:
        head += struct.pack(">BHH", tok, head_len + len(body), len(val))
        body += val
    return head + b"\xFF" + body


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("SQLSERVER_PORT", "1433"))
    with Server(("127.0.0.1", port), Session) as srv:
        print("SQL Server stand-in listening on 127.0.0.1:%d" % port, flush=True)
        srv.serve_forever()


if __name__ == "__main__":
    main()
