#!/usr/bin/env python3
"""Stand-in for the MAC6000 filter wheel controller that 003's MAC6000FilterWheelDriver talks to
over TCP port 23 (the driver's fixed port) at the IP address of its driver file; point that at
127.0.0.1, where this program listens (binding port 23 needs root or CAP_NET_BIND_SERVICE).

It answers what the driver sends: the login ("Login: ", "Password: ", then
"Logged in successfully." for the user admin and the password given here), "ROTAT S M n" and
"ROTAT S A n" to turn wheel M or A to position n of 1..6 (":A" taken, ":N" refused), and
"STATUS S", one byte: "B" while a wheel turns (50 ms a position), "N" when both stand. Each wheel
keeps its position; "position AXIS n" is printed when a wheel reaches n. The program ends when
standard input closes.

Start: python3 stubs/mac6000/mac6000.py PASSWORD [ADDRESS]
"""
import os
import select
import socket
import sys
import threading
import time

STEP_SECONDS = 0.05
POSITIONS = 6


class Controller:
    def __init__(self):
        self.lock = threading.Lock()
        self.position = {"M": 1, "A": 1}
        self.target = {"M": 1, "A": 1}
        self.arrival = {"M": 0.0, "A": 0.0}

    def rotate(self, axis, position):
        with self.lock:
            if axis not in self.position or not 1 <= position <= POSITIONS:
                return False
            now = time.monotonic()
            self.settle(now)
            self.arrival[axis] = now + STEP_SECONDS * abs(position - self.position[axis])
            self.target[axis] = position
            return True

    def settle(self, now):
        for axis in self.position:
            if self.position[axis] != self.target[axis] and now >= self.arrival[axis]:
                self.position[axis] = self.target[axis]
                print("position %s %d" % (axis, self.position[axis]), flush=True)

    def busy(self):
        with self.lock:
            self.settle(time.monotonic())
            return any(self.position[axis] != self.target[axis] for axis in self.position)


def read_until(connection, buffer, terminator):
    while terminator not in buffer:
        data = connection.recv(1024)
        if not data:
            return None, buffer
        buffer += data
    line, rest = buffer.split(terminator, 1)
    return line.decode("ascii", "replace"), rest


def serve(connection, controller, password):
    with connection:
        buffer = b""
        connection.sendall(b"Login: ")
        user, buffer = read_until(connection, buffer, b"\r\n")
        if user is None:
            return
        connection.sendall(b"Password: ")
        given, buffer = read_until(connection, buffer, b"\r\n")
        if user != "admin" or given != password:
            connection.sendall(b"Login failed.\r\n")
            return
        connection.sendall(b"Logged in successfully.\r\n")
        while True:
            command, buffer = read_until(connection, buffer, b"\r")
            if command is None:
                return
            words = command.split()
            if words == ["STATUS", "S"]:
                connection.sendall(b"B" if controller.busy() else b"N")
            elif len(words) == 4 and words[:2] == ["ROTAT", "S"] and words[3].isdigit() and controller.rotate(words[2], int(words[3])):
                connection.sendall(b":A\r\n")
            else:
                connection.sendall(b":N\r\n")


def main():
    password = sys.argv[1]
    address = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1"
    controller = Controller()
    listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    listener.bind((address, 23))
    listener.listen()
    print("ready", flush=True)
    while True:
        ready, _, _ = select.select([listener, 0], [], [])
        if 0 in ready and not os.read(0, 1024):
            return
        if listener in ready:
            connection, _ = listener.accept()
            threading.Thread(target=serve, args=(connection, controller, password), daemon=True).start()


if __name__ == "__main__":
    main()
