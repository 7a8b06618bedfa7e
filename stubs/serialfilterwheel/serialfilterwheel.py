#!/usr/bin/env python3
"""Stand-in for the serial filter wheel that 003's SerialFilterWheelDriver talks to. It reads the
same driver file and answers as it configures: a pseudo-terminal linked at the file's COM, the
move command (MoveCommandPrefix, position, MoveCommandSuffix) answered with MoveCommandResponse
when the position is one of 1..POSITIONS and with as many "?" otherwise, GetPositionCommand
answered with the position's digits (and "\\r" after a single digit), and every command echoed
first when Echo is set. The wheel keeps its position; "position n" is printed after each move.
Mono's SerialPort needs stubs/ptyshim on LD_PRELOAD to open the pseudo-terminal. The program ends
when standard input closes.

Start: python3 stubs/serialfilterwheel/serialfilterwheel.py DRIVER_JSON [POSITIONS]
"""
import json
import os
import pty
import select
import sys
import tty


def main():
    with open(sys.argv[1]) as file:
        settings = json.load(file)
    positions = int(sys.argv[2]) if len(sys.argv) > 2 else 6
    prefix = settings["MoveCommandPrefix"].encode("ascii")
    suffix = settings["MoveCommandSuffix"].encode("ascii")
    response = settings["MoveCommandResponse"].encode("ascii")
    query = settings["GetPositionCommand"].encode("ascii")
    echo = settings["Echo"]

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(settings["COM"]):
        os.remove(settings["COM"])
    os.symlink(os.ttyname(slave), settings["COM"])
    print("ready", flush=True)

    position = 1
    buffer = b""
    while True:
        ready, _, _ = select.select([master, 0], [], [])
        if 0 in ready and not os.read(0, 1024):
            return
        if master not in ready:
            continue
        buffer += os.read(master, 1024)
        reply = None
        if buffer == query:
            reply = str(position).encode("ascii") + (b"\r" if position < 10 else b"")
        elif buffer.startswith(prefix) and buffer.endswith(suffix) and len(buffer) > len(prefix) + len(suffix):
            number = buffer[len(prefix):len(buffer) - len(suffix)]
            if number.isdigit() and 1 <= int(number) <= positions:
                position = int(number)
                reply = response
                print("position %d" % position, flush=True)
            else:
                reply = b"?" * len(response)
        if reply is not None:
            os.write(master, (buffer if echo else b"") + reply)
            buffer = b""


if __name__ == "__main__":
    main()
