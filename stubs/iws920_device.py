#!/usr/bin/env python3
"""Stand-in for the IWS920 pulse sensor board (a device, not rebuilt here).

Opens a pseudo-terminal, prints its path on the first line (and links LINK to it
when given), waits until a program opens it, then streams 8-byte packets at
409.6 a second for SECONDS seconds and closes. Each packet holds four 11-bit
values, R DC, R AC, IR DC, IR AC, each sent as a byte with bits 10-7 in its low
four bits and a byte with bits 6-0; bit 7 is set on the packet's last byte only.
The AC values carry a synthetic pulse at HEART_RATE beats a minute (0: flat).

Usage: iws920_device.py HEART_RATE SECONDS [LINK]
"""
import math, os, pty, select, sys, time, tty

RATE = 409.6
R_DC, IR_DC, AC_MID, R_PULSE, IR_PULSE = 1000, 1200, 1024, 60, 150


def packet(n, heart_rate):
    phase = math.sin(2 * math.pi * heart_rate / 60 * n / RATE)
    values = (R_DC, round(AC_MID + R_PULSE * phase), IR_DC, round(AC_MID + IR_PULSE * phase))
    data = bytearray()
    for v in values:
        data += bytes(((v >> 7) & 0xf, v & 0x7f))
    data[-1] |= 0x80
    return bytes(data)


def main():
    heart_rate, seconds = float(sys.argv[1]), float(sys.argv[2])
    master, slave = pty.openpty()
    tty.setraw(slave)
    path = os.ttyname(slave)
    os.close(slave)
    if len(sys.argv) > 3:
        if os.path.lexists(sys.argv[3]):
            os.remove(sys.argv[3])
        os.symlink(path, sys.argv[3])
    print(path, flush=True)
    poller = select.poll()
    poller.register(master, 0)
    while poller.poll(0):  # a hang-up: nothing has the terminal open yet
        time.sleep(0.05)
    start, n, count = time.monotonic(), 0, int(seconds * RATE)
    while n < count and not poller.poll(0):  # until done or the program lets go
        due = min(count, int((time.monotonic() - start) * RATE) + 1)
        os.write(master, b"".join(packet(i, heart_rate) for i in range(n, due)))
        n = due
        time.sleep(0.01)
    os.close(master)


if __name__ == "__main__":
    main()
