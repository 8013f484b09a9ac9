#!/usr/bin/env python3
"""Stand-in for the unit, not part of the program: the base unit (CO) or remote unit (RT) is a
device this machine lacks, so this answers what src/ sends, on a pseudo-terminal.

    python3 stubs/unit.py CO|RT [PORT] [FLASH]

PORT (default /dev/ttyUSB0) is made a link to the pseudo-terminal and removed at the end.
Text mode answers CONNECT, VER, GET, SET, REBOOT (CO), HIT,1 (RT) and LOAD; after LOAD the byte
F8 starts bootloader mode, whose frames are FE, n, 4D, cmd, n data bytes, XOR checksum. ENABLE
writes the stored blocks to FLASH, when given, and returns to text mode.
"""
import os
import pty
import signal
import sys
import tty

VERSIONS = {"CO": "RENTARA APL CO", "RT": "RENTARA APL RT"}
SETTINGS = {"CO": ["11", "0", "1", "1"], "RT": ["11", "0", "1"]}
BLOCK_SIZE = 64
CMD_WRITE, CMD_READ, CMD_ENABLE = 0x01, 0x02, 0x03


def checksum(data):
    chk = 0
    for b in data:
        chk ^= b
    return chk


def reply(cmd, status, data=b""):
    body = bytes([len(data) + 1, 0x4D, cmd | 0x80, status]) + data
    return b"\xFE" + body + bytes([checksum(body)])


class Unit:
    def __init__(self, kind, flash):
        self.kind = kind
        self.flash = flash
        self.settings = list(SETTINGS[kind])
        self.blocks = {}
        self.mode = "text"
        self.buf = bytearray()

    def version(self):
        return (VERSIONS[self.kind] + " Ver1.00\r\n").encode()

    def command(self, line):
        if line == "CONNECT":
            return b"ACK\r\n"
        if line == "VER":
            return self.version()
        if line == "GET":
            return ("GET," + ",".join(self.settings) + "\r\n").encode()
        if line.startswith("SET,"):
            values = line.split(",")[1:]
            if len(values) != len(self.settings):
                return b"NAK\r\n"
            self.settings = values
            return b"ACK\r\n"
        if line == "LOAD":
            self.mode = "load"
            return b"ACK\r\n"
        if (self.kind, line) in (("CO", "REBOOT"), ("RT", "HIT,1")):
            return b"ACK\r\n"
        return b"NAK\r\n"

    def frame(self, frame):
        cmd, data = frame[3], frame[4:-1]
        if checksum(frame[1:-1]) != frame[-1]:
            return reply(cmd, 0x01)
        if cmd == CMD_WRITE:
            self.blocks[(data[0], data[1])] = data
        elif cmd == CMD_READ:
            return reply(cmd, 0x00, self.blocks.get((data[0], data[1]), data[:2] + b"\xFF" * BLOCK_SIZE))
        elif cmd == CMD_ENABLE:
            if self.flash:
                with open(self.flash, "wb") as f:
                    for page, addr in sorted(self.blocks, key=lambda k: k[1] * 16 + k[0] // 16):
                        f.write(self.blocks[(page, addr)][2:])
            self.mode = "text"
            return reply(cmd, 0x00) + self.version()
        return reply(cmd, 0x00)

    def receive(self, data):
        self.buf += data
        out = b""
        while self.buf:
            if self.mode == "load":
                self.mode = "boot" if self.buf[0] == 0xF8 else "text"
                if self.mode == "boot":
                    del self.buf[0]
            elif self.mode == "boot":
                start = self.buf.find(0xFE)
                if start < 0:
                    self.buf.clear()
                    break
                del self.buf[:start]
                if len(self.buf) < 2 or len(self.buf) < self.buf[1] + 5:
                    break
                frame = bytes(self.buf[:self.buf[1] + 5])
                del self.buf[:len(frame)]
                out += self.frame(frame)
            else:
                end = self.buf.find(b"\r\n")
                if end < 0:
                    break
                line = self.buf[:end].decode("latin-1")
                del self.buf[:end + 2]
                out += self.command(line)
        return out


def main():
    kind = sys.argv[1]
    port = sys.argv[2] if len(sys.argv) > 2 else "/dev/ttyUSB0"
    unit = Unit(kind, sys.argv[3] if len(sys.argv) > 3 else None)
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.islink(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        while True:
            out = unit.receive(os.read(master, 4096))
            if out:
                os.write(master, out)
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(port)


if __name__ == "__main__":
    main()
