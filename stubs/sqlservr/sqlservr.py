#!/usr/bin/env python3
"""Stand-in for SQL Server, for the custom actions' database jobs.

It speaks TDS 7.4 on loopback without TLS: logins (SQL logins are checked against its own login
table, seeded with sa and the password it is started with; a login that brings a Kerberos ticket
is accepted as a Windows login), SQL batches and sp_executesql with parameters, result sets of the
values that come back, and errors as SQL Server's ERROR tokens. On UDP it answers SQL Server
Browser's question for its instance name with its TCP port. SQLite does the work: one file per
database in the data folder, and the catalogue (sys.databases, sys.server_principals,
sys.database_principals) in its own tables. It knows only the T-SQL statement shapes that
SqlScripts sends and the shipped scripts hold.

    python3 sqlservr.py --port 14330 --data DIR --sa-password PASSWORD --instance NAME [--host ADDRESS ...]

It listens on loopback, and on the further addresses given with --host: Mono resolves the machine's
own name to its interface addresses, so a HOST\\INSTANCE data source is looked up there.
"""
import argparse
import os
import re
import socket
import socketserver
import sqlite3
import struct
import threading

lock = threading.Lock()
args = None

# TDS packet and token types
BATCH, RPC, TABULAR, ATTENTION, LOGIN7, PRELOGIN = 0x01, 0x03, 0x04, 0x06, 0x10, 0x12
DONE, DONEPROC, DONEINPROC = 0xFD, 0xFE, 0xFF
DONE_MORE, DONE_ERROR, DONE_COUNT, DONE_ATTN = 0x01, 0x02, 0x10, 0x20
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # SQL_Latin1_General_CP1_CI_AS
PACKET_SIZE = 4096


class SqlError(Exception):
    def __init__(self, number, message, severity=16):
        super().__init__(message)
        self.number, self.message, self.severity = number, message, severity


# ---- storage ----

def catalog():
    db = sqlite3.connect(os.path.join(args.data, 'server.sqlite'), isolation_level=None)
    db.execute('CREATE TABLE IF NOT EXISTS databases (name TEXT PRIMARY KEY COLLATE NOCASE)')
    db.execute('CREATE TABLE IF NOT EXISTS server_principals '
               '(name TEXT PRIMARY KEY COLLATE NOCASE, type TEXT, password TEXT)')
    return db


def database_path(name):
    return os.path.join(args.data, name.lower() + '.sqlite')


def create_database(name):
    db = catalog()
    db.execute('INSERT INTO databases (name) VALUES (?)', (name,))
    db.close()
    data = sqlite3.connect(database_path(name), isolation_level=None)
    data.execute('CREATE TABLE IF NOT EXISTS database_principals '
                 '(name TEXT PRIMARY KEY COLLATE NOCASE, login TEXT COLLATE NOCASE)')
    data.execute('CREATE TABLE IF NOT EXISTS database_role_members '
                 '(role TEXT COLLATE NOCASE, member TEXT COLLATE NOCASE)')
    data.execute("INSERT OR IGNORE INTO database_principals VALUES ('dbo', 'sa')")
    data.close()


def setup():
    os.makedirs(args.data, exist_ok=True)
    db = catalog()
    if not db.execute("SELECT 1 FROM databases WHERE name = 'master'").fetchone():
        create_database('master')
    db.execute("INSERT OR REPLACE INTO server_principals VALUES ('sa', 'S', ?)", (args.sa_password,))
    db.close()


def open_database(name):
    """A SQLite connection on the database's file, with the server catalogue attached as srv."""
    db = sqlite3.connect(database_path(name), isolation_level=None, check_same_thread=False)
    db.execute('ATTACH DATABASE ? AS srv', (os.path.join(args.data, 'server.sqlite'),))
    return db


# ---- T-SQL ----

TOKENS = re.compile(r"--[^\n]*|/\*.*?\*/|[Nn]?'(?:[^']|'')*'|\[(?:[^\]]|\]\])*\]|;|(?:(?![Nn]')[^'\[;\-/])+|.", re.S)
CATALOG_VIEWS = {'databases': 'srv.databases', 'server_principals': 'srv.server_principals',
                 'database_principals': 'main.database_principals'}
IDENT = r"(\[(?:[^\]]|\]\])*\]|\w+)"


def statements(batch):
    """Splits a batch at ';' and rewrites it for SQLite: no comments, N'' literals as plain
    literals, the dbo schema dropped, catalogue views mapped to the catalogue's tables. String
    literals are kept aside while the rest is rewritten."""
    literals, parts, current = [], [], []
    for token in TOKENS.findall(batch):
        if token.startswith('--') or token.startswith('/*'):
            current.append(' ')
        elif token == ';':
            parts.append(''.join(current))
            current = []
        elif token.startswith("'") or token[:2] in ("N'", "n'"):
            literals.append(token.lstrip('Nn'))
            current.append(f'\x00{len(literals) - 1}\x00')
        else:
            current.append(token)
    parts.append(''.join(current))
    result = []
    for text in parts:
        text = re.sub(r'(\[dbo\]|\bdbo)\s*\.\s*', '', text, flags=re.I)
        text = re.sub(r'\bsys\s*\.\s*(\w+)', lambda m: CATALOG_VIEWS.get(m.group(1).lower(), m.group(0)), text, flags=re.I)
        text = re.sub('\x00(\\d+)\x00', lambda m: literals[int(m.group(1))], text).strip()
        if text:
            result.append(text)
    return result


def name_of(identifier):
    return identifier[1:-1].replace(']]', ']') if identifier.startswith('[') else identifier


class Session:
    def __init__(self):
        self.database = 'master'
        self.db = open_database('master')

    def use(self, name):
        if not catalog_has('databases', name):
            raise SqlError(4060, f'Cannot open database "{name}" requested by the login. The login failed.', 11)
        self.db.close()
        self.database = name
        self.db = open_database(name)

    def execute(self, statement, parameters):
        """Runs one statement; returns (columns, rows) for a result set, else (None, row count)."""
        m = re.fullmatch(r'CREATE\s+DATABASE\s+' + IDENT, statement, re.I)
        if m:
            name = name_of(m.group(1))
            if catalog_has('databases', name):
                raise SqlError(1801, f"Database '{name}' already exists. Choose a different database name.")
            create_database(name)
            return None, 0
        m = re.fullmatch(r'CREATE\s+LOGIN\s+' + IDENT + r'\s+FROM\s+WINDOWS', statement, re.I)
        if m:
            name = name_of(m.group(1))
            if catalog_has('server_principals', name):
                raise SqlError(15025, f"The server principal '{name}' already exists.")
            self.db.execute("INSERT INTO srv.server_principals VALUES (?, 'U', NULL)", (name,))
            return None, 0
        m = re.fullmatch(r'CREATE\s+USER\s+' + IDENT + r'\s+(?:FOR|FROM)\s+LOGIN\s+' + IDENT, statement, re.I)
        if m:
            user, login = name_of(m.group(1)), name_of(m.group(2))
            if not catalog_has('server_principals', login):
                raise SqlError(15007, f"'{login}' is not a valid login or you do not have permission.")
            if self.db.execute('SELECT 1 FROM main.database_principals WHERE name = ?', (user,)).fetchone():
                raise SqlError(15023, f"User, group, or role '{user}' already exists in the current database.")
            self.db.execute('INSERT INTO main.database_principals VALUES (?, ?)', (user, login))
            return None, 0
        m = re.fullmatch(r'ALTER\s+ROLE\s+' + IDENT + r'\s+ADD\s+MEMBER\s+' + IDENT, statement, re.I)
        if m:
            role, member = name_of(m.group(1)), name_of(m.group(2))
            if not self.db.execute('SELECT 1 FROM main.database_principals WHERE name = ?', (member,)).fetchone():
                raise SqlError(15151, f"Cannot add the principal '{member}', because it does not exist or you do not have permission.")
            self.db.execute('INSERT INTO main.database_role_members VALUES (?, ?)', (role, member))
            return None, 0
        try:
            cursor = self.db.execute(statement, parameters)
            if cursor.description:
                return [d[0] for d in cursor.description], cursor.fetchall()
            return None, max(cursor.rowcount, 0)
        except sqlite3.IntegrityError as e:
            raise SqlError(2627, f'Violation of constraint: {e}. Cannot insert duplicate key.', 14)
        except sqlite3.Error as e:
            text = str(e)
            m = re.match(r'no such table: (\S+)', text)
            if m:
                raise SqlError(208, f"Invalid object name '{m.group(1)}'.")
            m = re.match(r'table (\S+) already exists', text)
            if m:
                raise SqlError(2714, f"There is already an object named '{m.group(1)}' in the database.")
            raise SqlError(102, f'Incorrect syntax or statement not supported here: {text}', 15)


def catalog_has(table, name):
    db = catalog()
    try:
        return db.execute(f'SELECT 1 FROM {table} WHERE name = ?', (name,)).fetchone() is not None
    finally:
        db.close()


# ---- TDS encoding ----

def us_varchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<H', len(data) // 2) + data


def b_varchar(text):
    data = text.encode('utf-16-le')
    return struct.pack('<B', len(data) // 2) + data


def done(token, status, count=0):
    return struct.pack('<BHHQ', token, status, 0, count)


def error_token(error):
    body = (struct.pack('<iBB', error.number, 1, error.severity) + us_varchar(error.message)
            + b_varchar(args.instance) + b_varchar('') + struct.pack('<i', 1))
    return struct.pack('<BH', 0xAA, len(body)) + body


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return struct.pack('<BH', 0xE3, len(body)) + body


def result_set(columns, rows):
    """COLMETADATA and ROWs; each column's type follows the values it holds, every column is
    nullable (flag 0x0001)."""
    kinds = []
    for index in range(len(columns)):
        values = [row[index] for row in rows if row[index] is not None]
        if values and all(isinstance(v, int) for v in values):
            kinds.append('int' if all(-2 ** 31 <= v < 2 ** 31 for v in values) else 'bigint')
        elif values and all(isinstance(v, (int, float)) for v in values):
            kinds.append('float')
        elif values and all(isinstance(v, bytes) for v in values):
            kinds.append('binary')
        else:
            kinds.append('text')
    meta = struct.pack('<BH', 0x81, len(columns))
    for name, kind in zip(columns, kinds):
        meta += struct.pack('<IH', 0, 0x0001)
        meta += {'int': b'\x26\x04', 'bigint': b'\x26\x08', 'float': b'\x6D\x08',
                 'binary': b'\xA5\x40\x1F', 'text': b'\xE7\x40\x1F' + COLLATION}[kind]
        meta += b_varchar(name or '')
    data = b''
    for row in rows:
        data += b'\xD1'
        for value, kind in zip(row, kinds):
            if kind in ('int', 'bigint', 'float'):
                size = 4 if kind == 'int' else 8
                data += b'\x00' if value is None else bytes([size]) + (
                    struct.pack('<d', value) if kind == 'float' else value.to_bytes(size, 'little', signed=True))
            else:
                raw = value if isinstance(value, bytes) else None if value is None else str(value).encode('utf-16-le')
                data += b'\xFF\xFF' if raw is None else struct.pack('<H', len(raw)) + raw
    return meta + data


# ---- TDS decoding ----

class Reader:
    def __init__(self, data, position=0):
        self.data, self.position = data, position

    def take(self, count):
        chunk = self.data[self.position:self.position + count]
        self.position += count
        return chunk

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))[0]

    def plp(self):
        total = self.unpack('<Q')
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        data = b''
        while True:
            size = self.unpack('<I')
            if size == 0:
                return data
            data += self.take(size)

    def value(self):
        """One RPC parameter's TYPE_INFO and value."""
        kind = self.unpack('<B')
        if kind in (0xE7, 0xA7, 0xEF, 0xAF, 0xA5, 0xAD):  # n/var/char, var/binary
            size = self.unpack('<H')
            if kind in (0xE7, 0xA7, 0xEF, 0xAF):
                self.take(5)
            if size == 0xFFFF:
                raw = self.plp()
            else:
                length = self.unpack('<H')
                raw = None if length == 0xFFFF else self.take(length)
            if raw is None or kind in (0xA5, 0xAD):
                return raw
            return raw.decode('utf-16-le' if kind in (0xE7, 0xEF) else 'latin-1')
        if kind in (0x26, 0x68):  # INTN, BITN
            self.take(1)
            length = self.unpack('<B')
            return None if length == 0 else int.from_bytes(self.take(length), 'little', signed=kind == 0x26)
        if kind == 0x6D:  # FLTN
            self.take(1)
            length = self.unpack('<B')
            return None if length == 0 else struct.unpack('<f' if length == 4 else '<d', self.take(length))[0]
        raise SqlError(8016, f'Parameter type 0x{kind:02X} is not supported here.')


def skip_all_headers(data):
    return struct.unpack_from('<I', data)[0]


def parse_rpc(data):
    reader = Reader(data, skip_all_headers(data))
    name_length = reader.unpack('<H')
    if name_length != 0xFFFF or reader.unpack('<H') != 10:
        raise SqlError(2812, 'Only sp_executesql is supported here.')
    reader.take(2)  # option flags
    values = []
    while reader.position < len(data):
        name = reader.take(reader.unpack('<B') * 2).decode('utf-16-le')
        reader.take(1)  # status flags
        values.append((name, reader.value()))
    statement = values[0][1]
    parameters = {name.lstrip('@'): value for name, value in values[2:]}
    return statement, parameters


# ---- connection ----

class Connection(socketserver.BaseRequestHandler):
    def receive(self):
        kind, message = None, b''
        while True:
            header = self.receive_exactly(8)
            if header is None:
                return None, None
            kind, status, length = struct.unpack('>BBH', header[:4])
            message += self.receive_exactly(length - 8) or b''
            if status & 0x01:
                return kind, message

    def receive_exactly(self, count):
        data = b''
        while len(data) < count:
            chunk = self.request.recv(count - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def send(self, payload, kind=TABULAR):
        chunks = [payload[i:i + PACKET_SIZE - 8] for i in range(0, len(payload), PACKET_SIZE - 8)] or [b'']
        for number, chunk in enumerate(chunks, 1):
            status = 0x01 if number == len(chunks) else 0x00
            self.request.sendall(struct.pack('>BBHHBB', kind, status, len(chunk) + 8, 0, number % 256, 0) + chunk)

    def handle(self):
        kind, _ = self.receive()
        if kind != PRELOGIN:
            return
        self.send(prelogin_answer())
        kind, message = self.receive()
        if kind != LOGIN7:
            return
        session, answer = login(message)
        self.send(answer)
        if session is None:
            return
        try:
            while True:
                kind, message = self.receive()
                if kind is None:
                    return
                if kind == BATCH:
                    text = message[skip_all_headers(message):].decode('utf-16-le')
                    self.send(run(session, text, {}, rpc=False))
                elif kind == RPC:
                    try:
                        statement, parameters = parse_rpc(message)
                    except SqlError as e:
                        self.send(error_token(e) + done(DONEPROC, DONE_ERROR))
                        continue
                    self.send(run(session, statement, parameters, rpc=True))
                elif kind == ATTENTION:
                    self.send(done(DONE, DONE_ATTN))
                else:
                    self.send(done(DONE, 0))
        finally:
            session.db.close()


def prelogin_answer():
    options = [(0x00, bytes([15, 0, 0x07, 0xD0, 0, 0])), (0x01, b'\x02'), (0x02, b'\x00'),
               (0x03, struct.pack('>I', threading.get_ident() & 0xFFFFFFFF)), (0x04, b'\x00')]
    offset = len(options) * 5 + 1
    head, body = b'', b''
    for token, value in options:
        head += struct.pack('>BHH', token, offset + len(body), len(value))
        body += value
    return head + b'\xFF' + body


def login(message):
    """Checks a LOGIN7 message; returns the session (None when refused) and the answer."""
    def text(offset_position):
        offset, length = struct.unpack_from('<HH', message, offset_position)
        return message[offset:offset + length * 2]

    user = text(40).decode('utf-16-le')
    password = bytes(((b ^ 0xA5) >> 4) | (((b ^ 0xA5) & 0x0F) << 4) for b in text(44)).decode('utf-16-le')
    database = text(68).decode('utf-16-le') or 'master'
    sspi_length = struct.unpack_from('<H', message, 80)[0]
    windows = sspi_length > 0 or message[25] & 0x80
    shown_user = 'Windows login' if windows else user
    try:
        if not windows:
            db = catalog()
            row = db.execute("SELECT password FROM server_principals WHERE name = ? AND type = 'S'", (user,)).fetchone()
            db.close()
            if row is None or row[0] != password:
                raise SqlError(18456, f"Login failed for user '{user}'.", 14)
        session = Session()
        if database.lower() != 'master':
            session.use(database)
    except SqlError as e:
        answer = error_token(e)
        if e.number != 18456:
            answer += error_token(SqlError(18456, f"Login failed for user '{shown_user}'.", 14))
        return None, answer + done(DONE, DONE_ERROR)
    program = 'sqlservr stand-in'
    body = bytes([1]) + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar(program) + bytes([15, 0, 0x07, 0xD0])
    answer = struct.pack('<BH', 0xAD, len(body)) + body
    answer += env_change(1, b_varchar(session.database), b_varchar('master'))
    answer += env_change(7, bytes([5]) + COLLATION, b'\x00')
    answer += env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
    return session, answer + done(DONE, 0)


def run(session, batch, parameters, rpc):
    """Runs a batch statement by statement and answers with its results; the first error ends it."""
    inner = DONEINPROC if rpc else DONE
    answer, failed = b'', False
    with lock:
        try:
            for statement in statements(batch):
                columns, result = session.execute(statement, parameters)
                if columns is None:
                    answer += done(inner, DONE_MORE | DONE_COUNT, result)
                else:
                    answer += result_set(columns, result) + done(inner, DONE_MORE | DONE_COUNT, len(result))
        except SqlError as e:
            answer += error_token(e) + done(inner, DONE_MORE | DONE_ERROR)
            failed = True
    if rpc:
        return answer + struct.pack('<Bi', 0x79, 1 if failed else 0) + done(DONEPROC, DONE_ERROR if failed else 0)
    return answer + done(DONE, DONE_ERROR if failed else 0)


class Browser(socketserver.BaseRequestHandler):
    """SQL Server Browser: answers a unicast question for this instance (0x04 + name) or for all
    instances (0x02, 0x03) with the instance's TCP port."""
    def handle(self):
        data, sock = self.request
        if not data or data[0] not in (0x02, 0x03, 0x04):
            return
        if data[0] == 0x04 and data[1:].rstrip(b'\x00').decode('ascii', 'replace').upper() != args.instance.upper():
            return
        text = (f'ServerName;{socket.gethostname()};InstanceName;{args.instance};IsClustered;No;'
                f'Version;15.0.2000.5;tcp;{args.port};;').encode('ascii')
        sock.sendto(struct.pack('<BH', 0x05, len(text)) + text, self.client_address)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    global args
    parser = argparse.ArgumentParser(description='SQL Server stand-in (TDS over SQLite)')
    parser.add_argument('--port', type=int, required=True)
    parser.add_argument('--data', required=True)
    parser.add_argument('--sa-password', required=True)
    parser.add_argument('--instance', required=True)
    parser.add_argument('--host', action='append', default=[], help='a further address to listen on')
    parser.add_argument('--browser-port', type=int, default=1434)
    args = parser.parse_args()
    setup()
    servers = []
    for host in dict.fromkeys(['127.0.0.1'] + args.host):
        servers += [socketserver.ThreadingUDPServer((host, args.browser_port), Browser), Server((host, args.port), Connection)]
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    servers[0].serve_forever()


if __name__ == '__main__':
    main()
