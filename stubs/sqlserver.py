#!/usr/bin/env python3
"""Stand-in for the WebAdmin SQL Server database, which can't be had here.

Listens on 127.0.0.1:1433 and speaks just enough TDS 7.4 for Mono's SqlClient to log in (no
encryption) and run `Exec stp_InsertVoluntaryBlockDetails @UserId, @GroupId, @Product`. Each call
prints one line, tab-separated: stp_InsertVoluntaryBlockDetails, UserId, GroupId, Product (that is
its table). Anything else it refuses by closing the connection."""
import socketserver
import struct

PROCEDURE = 'Exec stp_InsertVoluntaryBlockDetails @UserId, @GroupId, @Product'
PRELOGIN = bytes.fromhex('01 00 06 00 01 ff 02')  # ENCRYPTION: not supported
LOGIN = (bytes.fromhex('e3 08 00 07 05 09 04 d0 00 34 00')  # ENVCHANGE: SQL collation
         + bytes.fromhex('ad 1e 00 01 74 00 00 04 0a') + 'SQL Server'.encode('utf-16-le')
         + bytes.fromhex('10 00 00 00') + bytes.fromhex('fd') + bytes(12))  # LOGINACK, DONE
DONE_ONE_ROW = bytes.fromhex('fd 10 00 00 00 01') + bytes(7)


class Connection(socketserver.BaseRequestHandler):
    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def message(self):
        body, status = b'', 0
        while not status & 1:  # 0x01: end of message
            kind, status, length = struct.unpack('>BBH', self.read(8)[:4])
            body += self.read(length - 8)
        return kind, body

    def handle(self):
        replies = {0x12: lambda body: PRELOGIN, 0x10: lambda body: LOGIN, 0x03: self.rpc}
        try:
            while True:
                kind, body = self.message()
                reply = replies[kind](body)
                self.request.sendall(struct.pack('>BBHHBB', 4, 1, len(reply) + 8, 0, 1, 0) + reply)
        except (EOFError, KeyError, ValueError, struct.error):
            pass

    def rpc(self, body):
        pos = struct.unpack_from('<I', body)[0]  # past ALL_HEADERS
        if body[pos:pos + 4] != bytes.fromhex('ff ff 0a 00'):  # sp_executesql
            raise ValueError
        pos += 6  # and the option flags
        values = []
        while pos < len(body):
            pos += 1 + 2 * body[pos] + 1  # name, status
            if body[pos] != 0xe7:  # NVARCHAR
                raise ValueError
            size = struct.unpack_from('<H', body, pos + 8)[0]  # after max length and collation
            values.append(body[pos + 10:pos + 10 + size].decode('utf-16-le'))
            pos += 10 + size
        if len(values) != 5 or values[0] != PROCEDURE:
            raise ValueError
        print('stp_InsertVoluntaryBlockDetails', *values[2:], sep='\t', flush=True)
        return DONE_ONE_ROW


socketserver.ThreadingTCPServer.allow_reuse_address = True
socketserver.ThreadingTCPServer.daemon_threads = True
socketserver.ThreadingTCPServer(('127.0.0.1', 1433), Connection).serve_forever()
