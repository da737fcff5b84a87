#!/usr/bin/env python3
"""Stand-in for the Kestrel device, which can't be had here; not part of the program.

Serves a pseudo-terminal at a serial-port name that Mono's SerialPort.GetPortNames lists and
plays the device's side of the download as Form1.cs speaks it: the running application
restarts into its preloader on ":]" + CR, the preloader takes the RAM flasher blocks, and the RAM
flasher takes the main program blocks. What it takes is written to OUTPUT on the jump to main.

    python3 stubs/kestrel.py /dev/ttyUSB9 kestrel-out.bin [--refuse C1|C2] [--spoil N]

--refuse answers main program blocks with 0xC1 (flashing not allowed) or 0xC2 (another model);
--spoil N spoils the Nth packet received, once, before it is checked.
"""
import argparse
import os
import pty
import select
import signal
import sys
import tty

PREAMBLE = 0x0E
PROG_BLOCK, JUMP_TO_FLASHER, JUMP_TO_MAIN = 0x0A, 0x0B, 0x0C
FLASHER_BLOCK_SIZE, MAIN_BLOCK_SIZE = 102, 550


def packet_ok(packet, data_size):
    """Length and 16-bit sum, as CreatePacket makes them."""
    length = packet[2] | packet[3] << 8
    checksum = packet[-2] | packet[-1] << 8
    return length == data_size + 6 == len(packet) and sum(packet[:-2]) & 0xFFFF == checksum


class Kestrel:
    def __init__(self, master, output, refuse, spoil):
        self.master, self.output, self.refuse, self.spoil = master, output, refuse, spoil
        self.state = "application"
        self.received = bytearray()
        self.packets = 0
        self.flasher = bytearray()
        self.program = bytearray()

    def send(self, *replies):
        os.write(self.master, bytes(replies))

    def tick(self):
        """The preloader and the RAM flasher repeat their select ack until answered."""
        if self.state == "preloader select":
            self.send(0x63)
        elif self.state == "flasher select":
            self.send(0x6E)

    def take(self, data):
        self.received += data
        if self.state == "application":
            if b":]\r" in self.received:
                self.received.clear()
                self.flasher.clear()
                self.program.clear()
                self.state = "preloader select"
        elif self.state == "preloader select" and 0x73 in self.received:
            self.received.clear()
            self.state = "preloader"
            self.send(0x77)
        elif self.state == "flasher select" and 0x64 in self.received:
            self.received.clear()
            self.state = "flasher"
            self.send(0x66)
        elif self.state in ("preloader", "flasher"):
            self.take_packet()

    def take_packet(self):
        start = self.received.find(PREAMBLE)
        if start < 0:
            self.received.clear()
            return
        del self.received[:start]
        data_size = FLASHER_BLOCK_SIZE if self.state == "preloader" else MAIN_BLOCK_SIZE
        if len(self.received) < 4:
            return
        size = self.received[2] | self.received[3] << 8
        if size == data_size + 6 and len(self.received) < size:
            return
        packet = self.received[:size]
        self.received.clear()
        self.packets += 1
        if self.packets == self.spoil:
            packet[len(packet) // 2] ^= 0xFF
        good = packet_ok(packet, data_size)
        command, data = packet[1], bytes(packet[4:-2])
        if self.state == "preloader":
            if not good:
                self.send(0xA2)
            elif command == PROG_BLOCK:
                self.flasher += data
                self.send(0xA1)
            elif command == JUMP_TO_FLASHER:
                self.send(0xA1)
                self.state = "flasher select"
        elif self.refuse:
            self.send(self.refuse, self.refuse)
        elif not good:
            self.send(0xB3)
        elif command == PROG_BLOCK:
            self.program += data
            self.send(0xB1)
        elif command == JUMP_TO_MAIN:
            with open(self.output, "wb") as out:
                out.write(self.flasher + self.program)
            self.send(0xB1)
            self.state = "application"


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the Kestrel device.")
    parser.add_argument("port", help="link to create, e.g. /dev/ttyUSB9")
    parser.add_argument("output", help="file for the flasher and main program bytes taken")
    parser.add_argument("--refuse", choices=["C1", "C2"], help="answer main program blocks so")
    parser.add_argument("--spoil", type=int, default=0, help="spoil the Nth packet, once")
    args = parser.parse_args()
    if os.path.lexists(args.port):
        sys.exit(args.port + " already exists")

    master, slave = pty.openpty()
    tty.setraw(slave)  # kept open, so the program may close and reopen the port
    os.symlink(os.ttyname(slave), args.port)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    device = Kestrel(master, args.output, int(args.refuse, 16) if args.refuse else None, args.spoil)
    print("Kestrel stand-in at " + args.port, flush=True)
    try:
        while True:
            if select.select([master], [], [], 0.1)[0]:
                device.take(os.read(master, 4096))
            else:
                device.tick()
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(args.port)


if __name__ == "__main__":
    main()
