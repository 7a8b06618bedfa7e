#!/usr/bin/env python3
"""Stand-in for EnvironmentControl's serial gas devices: the SNC1 CO2 sensor, the SNO1 O2 sensor
and the two gas valve blocks (GVB1 and GVB1.2), all on one simulated incubation chamber.

Each device is a pseudo-terminal whose slave side is linked as DIR/SNC1, DIR/SNO1, DIR/GVB1 and
DIR/GVB1.2; point the settings' port names there. Mono's SerialPort needs stubs/ptyshim on
LD_PRELOAD to open them. The lines each device understands are the ones the drivers send:

  SNC1    "Z"  -> "Z nnnnn"   CO2 in hundredths of a percent, less the zero set by "G"
          "G"  -> zero calibration: the present CO2 becomes the zero
  SNO1    "O"  -> "O nnnn"    O2 in hundredths of a percent
  GVB1    "S"  -> "CO2 n N2 n LID n", flows in hundredths of a percent of full flow
          "CO2 n", "N2 n" set the flows (0..10000)
  GVB1.2  "PV" -> "PV;GVB1.2;count;lid;co2;n2", flows as for GVB1
          "FSC xx.x", "FSO xx.x" set the CO2 and N2 flows in percent

The chamber (VOLUME ml) is fed with CO2 and N2 at the set flows (FULL_FLOW ml/min at 100 %) and
exchanges air through its lid (a little when closed, much when open); CO2 and O2 follow from that
as time passes. Every line a device receives is printed as "NAME < line". Lines on standard input
control what a user would: "lid open", "lid closed", "mute N", which makes GVB1.2 miss its
next N replies, and "garble N", which cuts its next N replies short. The program ends when
standard input closes.

Start: python3 stubs/gasdevices/gasdevices.py DIR [VOLUME] [FULL_FLOW]
"""
import math
import os
import pty
import select
import sys
import time
import tty

AIR_CO2 = 0.04
AIR_O2 = 20.95


class Chamber:
    def __init__(self, volume, full_flow):
        self.volume = volume
        self.full_flow = full_flow
        self.co2 = AIR_CO2
        self.o2 = AIR_O2
        self.flow_co2 = 0
        self.flow_n2 = 0
        self.lid_closed = True
        self.time = time.monotonic()

    def update(self):
        """Mixes the chamber up to now: each gas moves towards the mix of what flows in."""
        now = time.monotonic()
        dt, self.time = now - self.time, now
        q_co2 = self.flow_co2 / 10000 * self.full_flow / 60
        q_n2 = self.flow_n2 / 10000 * self.full_flow / 60
        q_air = 0.05 if self.lid_closed else 20.0
        q = q_co2 + q_n2 + q_air
        decay = math.exp(-q * dt / self.volume)
        co2_in = (q_co2 * 100 + q_air * AIR_CO2) / q
        o2_in = q_air * AIR_O2 / q
        self.co2 = co2_in + (self.co2 - co2_in) * decay
        self.o2 = o2_in + (self.o2 - o2_in) * decay


def clamp_flow(value):
    return max(0, min(10000, int(round(value))))


class Device:
    def __init__(self, name, directory, chamber):
        self.name = name
        self.chamber = chamber
        self.master, self.slave = pty.openpty()
        tty.setraw(self.slave)
        self.link = os.path.join(directory, name)
        if os.path.lexists(self.link):
            os.remove(self.link)
        os.symlink(os.ttyname(self.slave), self.link)
        self.buffer = b""

    def receive(self):
        self.buffer += os.read(self.master, 1024)
        while b"\n" in self.buffer:
            line, self.buffer = self.buffer.split(b"\n", 1)
            line = line.decode("ascii", "replace").strip()
            if line:
                print(self.name + " < " + line, flush=True)
                self.chamber.update()
                reply = self.answer(line)
                if reply is not None:
                    os.write(self.master, (reply + "\r\n").encode("ascii"))

    def answer(self, line):
        return None


class CO2Sensor(Device):
    zero = 0.0

    def answer(self, line):
        if line == "Z":
            return "Z %05d" % max(0, round((self.chamber.co2 - self.zero) * 100))
        if line == "G":
            self.zero = self.chamber.co2
        return None


class O2Sensor(Device):
    def answer(self, line):
        if line == "O":
            return "O %04d" % round(self.chamber.o2 * 100)
        return None


class ValveBlock(Device):
    def answer(self, line):
        parts = line.split()
        if line == "S":
            return "CO2 %d N2 %d LID %d" % (self.chamber.flow_co2, self.chamber.flow_n2, self.chamber.lid_closed)
        if len(parts) == 2 and parts[0] in ("CO2", "N2") and parts[1].isdigit():
            setattr(self.chamber, "flow_co2" if parts[0] == "CO2" else "flow_n2", clamp_flow(int(parts[1])))
        return None


class ValveBlock12(Device):
    count = 0
    mute = 0
    garble = 0

    def answer(self, line):
        parts = line.split()
        if line == "PV":
            if self.mute > 0:
                self.mute -= 1
                return None
            self.count += 1
            reply = "PV;GVB1.2;%d;%d;%d;%d" % (self.count, self.chamber.lid_closed, self.chamber.flow_co2, self.chamber.flow_n2)
            if self.garble > 0:
                self.garble -= 1
                return reply[:len(reply) // 2]
            return reply
        if len(parts) == 2 and parts[0] in ("FSC", "FSO"):
            try:
                flow = clamp_flow(float(parts[1]) * 100)
            except ValueError:
                return None
            setattr(self.chamber, "flow_co2" if parts[0] == "FSC" else "flow_n2", flow)
        return None


def main():
    directory = sys.argv[1]
    volume = float(sys.argv[2]) if len(sys.argv) > 2 else 1000.0
    full_flow = float(sys.argv[3]) if len(sys.argv) > 3 else 100.0
    os.makedirs(directory, exist_ok=True)
    chamber = Chamber(volume, full_flow)
    devices = [CO2Sensor("SNC1", directory, chamber), O2Sensor("SNO1", directory, chamber),
               ValveBlock("GVB1", directory, chamber), ValveBlock12("GVB1.2", directory, chamber)]
    by_fd = {device.master: device for device in devices}
    print("ready", flush=True)

    control = b""
    while True:
        ready, _, _ = select.select(list(by_fd) + [0], [], [])
        for fd in ready:
            if fd != 0:
                by_fd[fd].receive()
                continue
            data = os.read(0, 1024)
            if not data:
                return
            control += data
            while b"\n" in control:
                command, control = control.split(b"\n", 1)
                words = command.decode("ascii", "replace").split()
                chamber.update()
                if words[:1] == ["lid"] and len(words) == 2:
                    chamber.lid_closed = words[1] == "closed"
                elif words[:1] == ["mute"] and len(words) == 2:
                    devices[3].mute = int(words[1])
                elif words[:1] == ["garble"] and len(words) == 2:
                    devices[3].garble = int(words[1])


if __name__ == "__main__":
    main()
