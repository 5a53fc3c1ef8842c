#!/usr/bin/env python3
"""Stand-in for the ERP's SQL Server: a small TDS listener on 127.0.0.1 for SqlClient.

It takes the pre-login without encryption and the SQL login (USER, PASSWORD, DATABASE below; any
other is refused with the server's login-failed error 18456), then runs each SQL batch and each
sp_executesql call (its @p0... parameters bound as SQLite parameters) on an in-memory SQLite database
with the schema CDN attached and filled from cdn.sql beside this file. Results go back as TDS result
sets (integers that fit as INT, other integers as BIGINT, reals as FLOAT, text as NVARCHAR), row
counts and errors.

Usage: python3 server.py PORT
"""
import os
import socketserver
import sqlite3
import struct
import sys
import threading

USER, PASSWORD, DATABASE = "importer", "Haslo123!", "CDN_Firma"
COLLATION = bytes([0x15, 0x04, 0xD0, 0x00, 0x00])  # Polish, case- and accent-insensitive
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20

DB = sqlite3.connect(":memory:", check_same_thread=False, isolation_level=None)
DB.execute("ATTACH DATABASE ':memory:' AS CDN")
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "cdn.sql"), encoding="utf-8") as f:
    DB.executescript(f.read())
LOCK = threading.Lock()


def b_varchar(text):
    data = text.encode("utf-16-le")
    return bytes([len(data) // 2]) + data


def us_varchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(data) // 2) + data


def token(kind, body):
    return bytes([kind]) + struct.pack("<H", len(body)) + body


def done(status, count=0, kind=0xFD, command=0xC1):
    return struct.pack("<BHHQ", kind, status, command, count)


def error(number, message, severity=16):
    body = struct.pack("<iBB", number, 1, severity) + us_varchar(message) + b_varchar("STANDIN")
    return token(0xAA, body + b_varchar("") + struct.pack("<i", 1))


def prelogin():
    options = [(0x00, bytes([16, 0, 0x10, 0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x04, b"\x00")]
    head, body = b"", b""
    for option, value in options:
        head += struct.pack(">BHH", option, 5 * len(options) + 1 + len(body), len(value))
        body += value
    return head + b"\xff" + body


def login(data):
    """Returns the answer to a LOGIN7 message and whether the login was accepted."""
    def field(offset, password=False):
        start, length = struct.unpack_from("<HH", data, offset)
        raw = data[start:start + 2 * length]
        if password:  # each byte is stored nibble-swapped and XORed with 0xA5
            raw = bytes((((b ^ 0xA5) & 0x0F) << 4) | ((b ^ 0xA5) >> 4) for b in raw)
        return raw.decode("utf-16-le")

    user, password, database = field(40), field(44, True), field(68)
    if (user, password, database.lower()) != (USER, PASSWORD, DATABASE.lower()):
        return error(18456, "Login failed for user '%s'." % user, 14) + done(DONE_ERROR, command=0), False
    size = str(struct.unpack_from("<I", data, 8)[0])
    answer = token(0xE3, b"\x01" + b_varchar(DATABASE) + b_varchar("master"))
    answer += token(0xE3, b"\x07\x05" + COLLATION + b"\x00")
    answer += token(0xE3, b"\x04" + b_varchar(size) + b_varchar(size))
    answer += token(0xAD, b"\x01" + data[4:8][::-1] + b_varchar("SQL Server stand-in") + bytes([16, 0, 0x10, 0]))
    return answer + done(0, command=0), True


def parameter(data, pos):
    """Reads one RPC parameter value (TYPE_INFO and data) at pos; returns it and the next position."""
    kind = data[pos]
    if kind in (0xE7, 0xEF):  # NVARCHAR, NCHAR
        maxlen = struct.unpack_from("<H", data, pos + 1)[0]
        pos += 8
        if maxlen == 0xFFFF:  # nvarchar(max): chunks until one of length 0
            total = struct.unpack_from("<Q", data, pos)[0]
            pos += 8
            if total == 0xFFFFFFFFFFFFFFFF:
                return None, pos
            raw = b""
            while True:
                length = struct.unpack_from("<I", data, pos)[0]
                pos += 4
                if length == 0:
                    return raw.decode("utf-16-le"), pos
                raw += data[pos:pos + length]
                pos += length
        length = struct.unpack_from("<H", data, pos)[0]
        if length == 0xFFFF:
            return None, pos + 2
        return data[pos + 2:pos + 2 + length].decode("utf-16-le"), pos + 2 + length
    if kind in (0x26, 0x6D):  # INTN, FLTN
        length = data[pos + 2]
        raw = data[pos + 3:pos + 3 + length]
        if length == 0:
            value = None
        elif kind == 0x26:
            value = int.from_bytes(raw, "little", signed=True)
        else:
            value = struct.unpack("<d" if length == 8 else "<f", raw)[0]
        return value, pos + 3 + length
    raise ValueError("Unsupported parameter type 0x%02X" % kind)


def execute_sql(data):
    """Reads an RPC message: sp_executesql with its statement and @p0... parameters."""
    data = data[struct.unpack_from("<I", data)[0]:]  # ALL_HEADERS
    length = struct.unpack_from("<H", data)[0]
    if length == 0xFFFF:
        proc, pos = struct.unpack_from("<H", data, 2)[0], 4
    else:
        proc, pos = data[2:2 + 2 * length].decode("utf-16-le").lower(), 2 + 2 * length
    if proc not in (10, "sp_executesql"):
        raise ValueError("Could not find stored procedure '%s'." % proc)
    pos += 2  # option flags
    values = []
    while pos < len(data) and data[pos] not in (0x80, 0xFF):
        name = data[pos + 1:pos + 1 + 2 * data[pos]].decode("utf-16-le")
        value, pos = parameter(data, pos + 2 + 2 * data[pos])
        values.append((name.lstrip("@"), value))
    return values[0][1], dict(values[2:])


def result_set(columns, rows):
    kinds = []
    for i in range(len(columns)):
        values = [row[i] for row in rows if row[i] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append(4 if all(-2 ** 31 <= v < 2 ** 31 for v in values) else 8)
        elif values and all(isinstance(v, (int, float)) for v in values):
            kinds.append("f")
        else:
            kinds.append("s")
    out = b"\x81" + struct.pack("<H", len(columns))
    for name, kind in zip(columns, kinds):
        out += struct.pack("<IH", 0, 1)  # user type, nullable
        if kind == "s":
            out += b"\xe7" + struct.pack("<H", 8000) + COLLATION
        elif kind == "f":
            out += b"\x6d\x08"
        else:
            out += b"\x26" + bytes([kind])
        out += b_varchar(name)
    for row in rows:
        out += b"\xd1"
        for value, kind in zip(row, kinds):
            if value is None:
                out += b"\xff\xff" if kind == "s" else b"\x00"
            elif kind == "s":
                raw = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(raw)) + raw
            elif kind == "f":
                out += b"\x08" + struct.pack("<d", value)
            else:
                out += bytes([kind]) + value.to_bytes(kind, "little", signed=True)
    return out


def run(sql, values):
    """Runs one statement; returns its tokens, the DONE status and the row count."""
    try:
        with LOCK:
            cursor = DB.execute(sql, values)
            rows = cursor.fetchall()
        if cursor.description:
            return result_set([c[0] for c in cursor.description], rows), DONE_COUNT, len(rows)
        return b"", DONE_COUNT, max(cursor.rowcount, 0)
    except (sqlite3.Error, ValueError) as e:
        text = str(e)
        number = 208 if "no such table" in text else 207 if "no such column" in text else 102
        return error(number, text), DONE_ERROR, 0


class Session(socketserver.StreamRequestHandler):
    def read(self):
        kind, data = None, b""
        while True:
            head = self.rfile.read(8)
            if len(head) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", head[:4])
            data += self.rfile.read(length - 8)
            if status & 0x01:
                return kind, data

    def send(self, data):
        step = self.size - 8
        for number, start in enumerate(range(0, max(len(data), 1), step)):
            chunk = data[start:start + step]
            last = start + step >= len(data)
            self.wfile.write(struct.pack(">BBHHBB", 0x04, 1 if last else 0, len(chunk) + 8, 0, (number + 1) % 256, 0) + chunk)
        self.wfile.flush()

    def handle(self):
        self.size = 4096
        while True:
            kind, data = self.read()
            if kind is None:
                return
            if kind == 0x12:
                self.send(prelogin())
            elif kind == 0x10:
                answer, accepted = login(data)
                self.send(answer)
                if not accepted:
                    return
                self.size = struct.unpack_from("<I", data, 8)[0]
            elif kind == 0x01:
                sql = data[struct.unpack_from("<I", data)[0]:].decode("utf-16-le")
                tokens, status, count = run(sql, {})
                self.send(tokens + done(status, count))
            elif kind == 0x03:
                try:
                    tokens, status, count = run(*execute_sql(data))
                except ValueError as e:
                    tokens, status, count = error(2812, str(e)), DONE_ERROR, 0
                self.send(tokens + done(status | DONE_MORE, count, 0xFF) + struct.pack("<Bi", 0x79, 0)
                          + done(status & DONE_ERROR, kind=0xFE, command=0))
            elif kind == 0x06:
                self.send(done(DONE_ATTN, command=0))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with Server(("127.0.0.1", int(sys.argv[1])), Session) as server:
        print("SQL Server stand-in listening on 127.0.0.1:%s" % sys.argv[1], flush=True)
        server.serve_forever()
