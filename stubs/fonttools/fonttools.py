#!/usr/bin/python3
"""Stand-in for Selmelia's own fonttools wrapper (fonttools.exe), for Linux builds only.

Takes the arguments that FontProcessor passes:
    fonttools.exe "<input>" <format> --output "<dir>" [--recursive] [--threads N] [--verbose]
                  [--json [--no-pretty]] [--optimize]
and writes <dir>/<input name>.<format> (ttf, otf, woff or woff2) through Debian's python3-fonttools.
TrueType outlines become CFF outlines for otf.
"""
import argparse
import json
import os
import sys

from fontTools.fontBuilder import FontBuilder
from fontTools.pens.t2CharStringPen import T2CharStringPen
from fontTools.ttLib import TTFont

FLAVORS = {"ttf": None, "otf": None, "woff": "woff", "woff2": "woff2"}


def to_cff(font):
    glyphs = font.getGlyphSet()
    strings = {}
    for name in font.getGlyphOrder():
        pen = T2CharStringPen(font["hmtx"][name][0], glyphs)
        glyphs[name].draw(pen)
        strings[name] = pen.getCharString()
    for tag in ("glyf", "loca", "fpgm", "prep", "cvt ", "gasp", "hdmx", "LTSH", "VDMX"):
        if tag in font:
            del font[tag]
    builder = FontBuilder(font=font, isTTF=False)
    builder.setupCFF(font["name"].getDebugName(6) or "Font", {}, strings, {})
    builder.setupMaxp()


def main():
    parser = argparse.ArgumentParser(prog="fonttools")
    parser.add_argument("input")
    parser.add_argument("format")
    parser.add_argument("--output", required=True)
    parser.add_argument("--recursive", action="store_true")
    parser.add_argument("--threads", type=int)
    parser.add_argument("--verbose", action="store_true")
    parser.add_argument("--json", action="store_true")
    parser.add_argument("--no-pretty", action="store_true")
    parser.add_argument("--optimize", action="store_true")
    args = parser.parse_args()

    fmt = args.format.lower()
    if fmt not in FLAVORS:
        print(f"Unsupported output format: {args.format}", file=sys.stderr)
        return 2
    font = TTFont(args.input)
    if fmt == "otf" and "glyf" in font:
        to_cff(font)
    font.flavor = FLAVORS[fmt]
    os.makedirs(args.output, exist_ok=True)
    output = os.path.join(args.output, os.path.splitext(os.path.basename(args.input))[0] + "." + fmt)
    font.save(output)
    if args.verbose:
        print(f"{args.input} -> {output}", file=sys.stderr)
    if args.json:
        print(json.dumps({"input": args.input, "output": output, "format": fmt}, indent=None if args.no_pretty else 2))
    return 0


if __name__ == "__main__":
    sys.exit(main())
