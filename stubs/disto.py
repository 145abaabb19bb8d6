#!/usr/bin/env python3
"""Stand-in for a Leica DISTO (or, with --3d, a 3D Disto) on a serial port.

This is not the device: it opens a pseudo-terminal, links its port to the path given, and answers
the commands that mxLaserDevice sends in the line formats the library reads. Its identity and
measured values come from the command line. Each line typed on standard input goes to the port as
it is, so a key press (5000..+00000003) or an error line (@E...) can be sent by hand.
"""
import argparse
import os
import select
import signal
import sys
import tty


def word(wi, value, info="00"):
    """A GSI word as DeviceParse.ParseData reads it: WI, info, sign, 8 digits."""
    head = "%s..%s" % (wi, info) if len(wi) == 2 else wi + ".."
    return "%s%s%08d" % (head, "-" if value < 0 else "+", abs(value))


def word16(wi, value, info="00"):
    """A 3D Disto row: WI padded with dots, sign, 16 digits."""
    return "%s%s%s%016d" % (wi, ".." + info if info else "....", "-" if value < 0 else "+", abs(value))


def answers(args, command):
    if args.three_d:
        if command in ("b", "x") or command.startswith("SET/"):
            return ["?"]
        if command == "GET/I/WI12":
            return ["*" + word16("12", args.serial, "")]
        if command == "GET/I/WI13":
            return ["*" + word16("13", int(args.type), "")]
        if command == "GET/I/WI590":
            return ["*" + word16("590", int(args.version), "")]
        if command == "GET/M/WI31":
            return ["*" + word16("31", args.distance)]
        if command == "GET/M/WI81/WI82/WI83":
            return ["*" + " ".join(word16(wi, v) for wi, v in zip(("81", "82", "83"), args.coordinates))]
        return []
    if command == "N00N":
        return ["13..00+%s%s" % (args.type, args.version)]
    if command == "N01N":
        return [word("12", args.serial)]
    if command == "N02N":
        return ["14..00+%s" % args.border]
    if command == "N03N":
        return ["15..00+%s" % args.date]
    if command == "g":
        return [word("31", args.distance, args.unit)]
    if command == "t":
        return [word("40", args.temperature)]
    if command == "iv":
        return [word("22", args.inclination)]
    # cfm, sm <map>, sk <number> <code> and the rest are taken without an answer
    return []


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("port", help="path to link the pseudo-terminal to, e.g. /tmp/ttyDISTO")
    parser.add_argument("--3d", dest="three_d", action="store_true", help="answer as a 3D Disto")
    parser.add_argument("--type", default="0001", help="type code, 4 digits (WI 13)")
    parser.add_argument("--version", default="1234", help="software version, 4 digits (WI 13, WI 590)")
    parser.add_argument("--serial", type=int, default=12345678, help="serial number (WI 12)")
    parser.add_argument("--border", default="12345601", help="border number and revision, 8 digits (WI 14)")
    parser.add_argument("--date", default="20240115", help="date of production, 8 digits (WI 15)")
    parser.add_argument("--distance", type=int, default=12345, help="distance in the unit's steps (WI 31)")
    parser.add_argument("--unit", default="00", help="unit code of the distance (WI 31)")
    parser.add_argument("--inclination", type=int, default=1234, help="inclination in 1/100 (WI 22)")
    parser.add_argument("--temperature", type=int, default=215, help="temperature in 1/10 (WI 40)")
    parser.add_argument("--coordinates", type=int, nargs=3, default=[1000, 2000, -300],
                        help="3D Disto easting, northing, elevation (WI 81, 82, 83)")
    args = parser.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.port):
        os.remove(args.port)
    os.symlink(os.ttyname(slave), args.port)

    def stop(*_):
        if os.path.islink(args.port):
            os.remove(args.port)
        sys.exit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("%s on %s" % ("3D Disto" if args.three_d else "DISTO", args.port), file=sys.stderr, flush=True)

    inputs = [master, sys.stdin.fileno()]
    pending = b""
    while True:
        ready, _, _ = select.select(inputs, [], [])
        if sys.stdin.fileno() in ready:
            line = sys.stdin.readline()
            if line:
                os.write(master, line.rstrip("\r\n").encode("ascii") + b"\r\n")
            else:
                inputs.remove(sys.stdin.fileno())
        if master in ready:
            pending += os.read(master, 1024)
            *lines, pending = pending.replace(b"\r\n", b"\n").split(b"\n")
            for line in lines:
                command = line.decode("ascii", "replace").strip()
                print("<- " + command, file=sys.stderr, flush=True)
                for answer in answers(args, command):
                    print("-> " + answer, file=sys.stderr, flush=True)
                    os.write(master, answer.encode("ascii") + b"\r\n")


if __name__ == "__main__":
    main()
