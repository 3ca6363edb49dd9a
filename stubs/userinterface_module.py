#!/usr/bin/env python3
"""Stand-in for the userInterface module, not part of the tool.

Plays one module on a pseudo-terminal linked at a path (default /dev/ttyUSB0), speaking the
serial link layer and module messages as SerialDataLinkLayer and ModuleManagementLayer define
them: it answers MODULE_NAME_QUERY with its name, takes ACTIVATE_MODULE and NOP, and prints each
DATA command it gets, one line each. It sends no DATA of its own. Stops on SIGTERM.

    userinterface_module.py [NAME] [--link PATH]
"""
import argparse
import collections
import os
import select
import signal
import sys
import time
import tty

START_BYTE, PREFIX_BYTE, ASCII_START_BYTE = 0xE9, 0xED, ord(':')
RESET_MASK, FRAME_NUMBER_MASK, LENGTH_MASK = 0x80, 0x40, 0x0F
DATA, NOP, MODULE_NAME_QUERY, MODULE_NAME, ACTIVATE_MODULE = range(5)
RESPONSE_TIMEOUT, MAX_REPEATS = 0.2, 3


def crc8(data, crc=0xFF):
    """CRC-8 (reflected polynomial 0x8C) over the unstuffed header and payload."""
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8C if crc & 1 else crc >> 1
    return crc


def frame(header, payload=b""):
    """Start byte, two header bytes (header bits, 12-bit length), payload and CRC, stuffed."""
    body = bytes([header | (len(payload) >> 8), len(payload) & 0xFF]) + payload
    out = bytearray([START_BYTE])
    for byte in body + bytes([crc8(body)]):
        if byte in (START_BYTE, PREFIX_BYTE, ASCII_START_BYTE):
            out += bytes([PREFIX_BYTE, ~byte & 0xFF])
        else:
            out.append(byte)
    return bytes(out)


class Module:
    def __init__(self, fd, name):
        self.fd, self.name = fd, name
        self.received = None  # unstuffed bytes of the frame being read, None between frames
        self.prefix = False
        self.rx_number = self.tx_number = 0
        self.outbox = collections.deque()
        self.pending, self.sent_at, self.repeats = None, 0.0, 0

    def feed(self, data):
        for byte in data:
            if byte == START_BYTE:
                self.received, self.prefix = bytearray(), False
            elif self.received is None:
                continue
            elif byte == PREFIX_BYTE:
                if self.prefix:
                    self.received = None
                self.prefix = not self.prefix
            else:
                if self.prefix:
                    byte, self.prefix = ~byte & 0xFF, False
                self.received.append(byte)
                body = self.received
                if len(body) > 2 and len(body) == (((body[0] & LENGTH_MASK) << 8) | body[1]) + 3:
                    self.received = None
                    if crc8(body[:-1]) == body[-1]:
                        self.frame_received(body[0], bytes(body[2:-1]))

    def frame_received(self, header, payload):
        if not payload:
            if header == RESET_MASK:
                # A reset starts a new session: both sides number their next frame 0x40.
                os.write(self.fd, frame(0))
                self.rx_number = self.tx_number = FRAME_NUMBER_MASK
                self.outbox.clear()
                self.pending = None
            elif self.pending is not None and header == self.tx_number:
                self.pending = None
                self.tx_number ^= FRAME_NUMBER_MASK
            return
        number = header & FRAME_NUMBER_MASK
        os.write(self.fd, frame(number))
        if number != self.rx_number:
            return  # a repeat: acknowledged, not delivered
        self.rx_number ^= FRAME_NUMBER_MASK
        message_type, body = payload[0], payload[2:]
        if message_type == MODULE_NAME_QUERY:
            self.outbox.append(bytes([MODULE_NAME, 0]) + self.name.encode("ascii"))
        elif message_type == DATA:
            print(body.decode("ascii", "replace").rstrip("\r\n"), flush=True)

    def transmit(self):
        """Sends the next queued message once the last one is acknowledged, and resends on timeout."""
        now = time.monotonic()
        if self.pending is None and self.outbox:
            self.pending, self.repeats = frame(self.tx_number, self.outbox.popleft()), -1
        elif self.pending is None or now - self.sent_at < RESPONSE_TIMEOUT:
            return
        elif self.repeats >= MAX_REPEATS:
            self.pending = None
            return
        os.write(self.fd, self.pending)
        self.sent_at, self.repeats = now, self.repeats + 1


def main():
    parser = argparse.ArgumentParser(description="userInterface module stand-in")
    parser.add_argument("name", nargs="?", default="userInterface0")
    parser.add_argument("--link", default="/dev/ttyUSB0")
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)  # kept open, so the program can close and reopen the port
    if os.path.islink(args.link):
        os.unlink(args.link)
    os.symlink(os.ttyname(slave), args.link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    module = Module(master, args.name)
    try:
        while True:
            if select.select([master], [], [], 0.01)[0]:
                module.feed(os.read(master, 4096))
            module.transmit()
    finally:
        os.unlink(args.link)


if __name__ == "__main__":
    main()
