#!/usr/bin/env python3
"""Stand-in data, not the game's: writes the small asset files of stubs/game (version 9 layout)
and the two layout files that the tests use (version 14+, and version 9 with Additional_Field),
as ReadAssetsHeader and ReadFilesIndex read them. Run from anywhere: python3 stubs/make_assets.py"""
import os, struct

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))


def name(text):
    raw = text.encode("utf-8")
    return struct.pack("<I", len(raw)) + raw + b"\0" * (-len(raw) % 4)


def entry(kind, text, seed):
    tail = bytes((seed * 7 + i) % 251 + 1 for i in range(24))
    if kind == "front":          # types 28, 128 and the like: the name comes first
        return name(text) + tail
    if kind == "at20":           # type 1: the name length at +20
        return bytes(range(seed, seed + 20)) + name(text) + tail
    if kind == "at32":           # type 1: zero at +20, the name length at +32
        return bytes(range(seed, seed + 20)) + b"\0" * 12 + name(text) + tail
    if kind == "at28":           # types 0xFFFFFFFF: the name at +28; +20 and +44 are the game's
        return bytes(range(seed, seed + 28)) + name(text) + tail
    return bytes((seed + i) % 256 for i in range(40))   # no name: type 4 and the like


def build(version, entries, additional_field=0):
    """entries: (index, type, kind, name); returns the whole file."""
    head_tail = b"4.6.1f1\0" if version < 14 else b"5.0.0f4\0"
    head_tail += struct.pack("<I", 5)
    if version < 14:
        head_tail += struct.pack("<III", 0, additional_field, len(entries))
    else:
        head_tail += b"\0" + struct.pack("<I", 2)
        head_tail += struct.pack("<i", 28) + bytes(range(16))
        head_tail += struct.pack("<i", -1) + bytes(range(100, 132))
        head_tail += struct.pack("<I", len(entries)) + b"\0" * 3
    record = 28 if version >= 14 else (24 if additional_field else 20)
    trailing = struct.pack("<I", 0) + b"\0" * 4
    base = 20 + len(head_tail) + record * len(entries) + len(trailing)
    base += -base % 16
    index, data = b"", b""
    for i, (number, typ, kind, text) in enumerate(entries):
        data += b"\0" * (-len(data) % 8)
        blob = entry(kind, text, i * 13 + 3)
        if version >= 14:
            index += struct.pack("<IIIIIHHI", number, 0, len(data), len(blob), typ, typ & 0xFFFF, 0, i)
        else:
            index += struct.pack("<I", number) + (struct.pack("<I", 0) if additional_field else b"")
            index += struct.pack("<IIII", len(data), len(blob), typ, typ & 0xFFFF)
        data += blob
    head = struct.pack(">IIIII", base - 20, base + len(data), version, base, 0)
    out = head + head_tail + index + trailing
    return out + b"\0" * (base - len(out)) + data


M = 0xFFFFFFFF
FILES = {
    "stubs/game/DungeonoftheEndless_Data/sharedassets2.assets": build(9, [
        (1, 1, "at20", "LoadingScreen"), (2, 28, "front", "Loading"), (3, 4, "none", ""),
        (4, 28, "front", "Logo:Small?")]),
    "stubs/game/DungeonoftheEndless_Data/sharedassets3.assets": build(9, [
        (1, M, "at28", "Fontin14"), (2, 28, "front", "Fontin14Texture"), (3, 1, "at32", "Door"),
        (4, M, "at28", "Minecraftia8HD"), (5, 28, "front", "Minecraftia8Texture"),
        (6, 128, "front", "Icon*Set?v2:b"), (7, 23, "none", "")]),
    "stubs/game/DungeonoftheEndless_Data/sharedassets4.assets": build(9, [
        (1, 28, "front", "Font Texture"), (2, M, "at28", "Fontin60"), (3, 128, "front", "gnyrwn971"),
        (4, 1, "at20", "Hero"), (5, 28, "front", "Portrait:Hero"), (6, 33, "none", "")]),
    "tests/Unity4Decoder.Tests/data/version14.assets": build(14, [
        (1, 28, "front", "Loading"), (2, 1, "at20", "Hero"), (3, 128, "front", "Title"),
        (4, 4, "none", ""), (5, 28, "front", "Menu")]),
    "tests/Unity4Decoder.Tests/data/additional_field.assets": build(9, [
        (1, M, "at28", "Fontin14"), (2, 1, "at20", "Hero"), (3, 28, "front", "Menu"),
        (4, 28, "front", "Fontin14Texture")], additional_field=1),
}

for path, content in FILES.items():
    path = os.path.join(ROOT, path)
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(content)
