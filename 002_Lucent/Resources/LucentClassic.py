#!/usr/bin/env python3
"""Makes LucentClassic.wsz, the built-in classic skin that ClassicSkinLibrary.Default reads from
the build: one 24-bit BMP per sheet at the sizes ClassicSprites reads, drawn in plain flat
shapes, with a 5x6 font for the text sheet. Run it from this folder to write the file again."""

import struct
import zipfile

BACK, PANEL, EDGE, LIGHT = 0x23232E, 0x0B0B12, 0x3C3C4E, 0x5A5A72
GREEN, DIM, ACCENT, WHITE = 0x3DE0A0, 0x1A5A44, 0x7C6CF0, 0xE8E8F0


class Sheet:
    def __init__(self, width, height, colour=BACK):
        self.width, self.height = width, height
        self.pixels = [[colour] * width for _ in range(height)]

    def rect(self, x, y, w, h, colour):
        for row in range(max(0, y), min(self.height, y + h)):
            for column in range(max(0, x), min(self.width, x + w)):
                self.pixels[row][column] = colour

    def frame(self, x, y, w, h, colour):
        self.rect(x, y, w, 1, colour)
        self.rect(x, y + h - 1, w, 1, colour)
        self.rect(x, y, 1, h, colour)
        self.rect(x + w - 1, y, 1, h, colour)

    def button(self, x, y, w, h, pressed=False):
        self.rect(x, y, w, h, EDGE if not pressed else PANEL)
        self.frame(x, y, w, h, LIGHT if not pressed else EDGE)

    def bits(self, x, y, rows, colour):
        for dy, row in enumerate(rows):
            for dx, bit in enumerate(row):
                if bit == "#":
                    self.rect(x + dx, y + dy, 1, 1, colour)

    def bmp(self):
        row = (self.width * 3 + 3) & ~3
        data = bytearray()
        for y in range(self.height - 1, -1, -1):
            line = bytearray()
            for colour in self.pixels[y]:
                line += bytes((colour & 0xFF, (colour >> 8) & 0xFF, (colour >> 16) & 0xFF))
            data += line + bytes(row - len(line))
        header = struct.pack("<2sIHHI", b"BM", 54 + len(data), 0, 0, 54)
        info = struct.pack("<IiiHHIIiiII", 40, self.width, self.height, 1, 24, 0, len(data), 2835, 2835, 0, 0)
        return header + info + bytes(data)


# 5x6 glyphs, rows top to bottom.
FONT = {
    "a": [".##..", "#..#.", "####.", "#..#.", "#..#.", "....."],
    "b": ["###..", "#..#.", "###..", "#..#.", "###..", "....."],
    "c": [".###.", "#....", "#....", "#....", ".###.", "....."],
    "d": ["###..", "#..#.", "#..#.", "#..#.", "###..", "....."],
    "e": ["####.", "#....", "###..", "#....", "####.", "....."],
    "f": ["####.", "#....", "###..", "#....", "#....", "....."],
    "g": [".###.", "#....", "#.##.", "#..#.", ".###.", "....."],
    "h": ["#..#.", "#..#.", "####.", "#..#.", "#..#.", "....."],
    "i": [".###.", "..#..", "..#..", "..#..", ".###.", "....."],
    "j": ["..##.", "...#.", "...#.", "#..#.", ".##..", "....."],
    "k": ["#..#.", "#.#..", "##...", "#.#..", "#..#.", "....."],
    "l": ["#....", "#....", "#....", "#....", "####.", "....."],
    "m": ["#...#", "##.##", "#.#.#", "#...#", "#...#", "....."],
    "n": ["#..#.", "##.#.", "#.##.", "#..#.", "#..#.", "....."],
    "o": [".##..", "#..#.", "#..#.", "#..#.", ".##..", "....."],
    "p": ["###..", "#..#.", "###..", "#....", "#....", "....."],
    "q": [".##..", "#..#.", "#..#.", "#.##.", ".###.", "....."],
    "r": ["###..", "#..#.", "###..", "#.#..", "#..#.", "....."],
    "s": [".###.", "#....", ".##..", "...#.", "###..", "....."],
    "t": ["#####", "..#..", "..#..", "..#..", "..#..", "....."],
    "u": ["#..#.", "#..#.", "#..#.", "#..#.", ".##..", "....."],
    "v": ["#..#.", "#..#.", "#..#.", ".##..", ".##..", "....."],
    "w": ["#...#", "#...#", "#.#.#", "##.##", "#...#", "....."],
    "x": ["#..#.", "#..#.", ".##..", "#..#.", "#..#.", "....."],
    "y": ["#..#.", "#..#.", ".###.", "...#.", ".##..", "....."],
    "z": ["####.", "...#.", ".##..", "#....", "####.", "....."],
    "0": [".##..", "#.##.", "##.#.", "#..#.", ".##..", "....."],
    "1": [".#...", "##...", ".#...", ".#...", "###..", "....."],
    "2": ["###..", "...#.", ".##..", "#....", "####.", "....."],
    "3": ["###..", "...#.", ".##..", "...#.", "###..", "....."],
    "4": ["#..#.", "#..#.", "####.", "...#.", "...#.", "....."],
    "5": ["####.", "#....", "###..", "...#.", "###..", "....."],
    "6": [".##..", "#....", "###..", "#..#.", ".##..", "....."],
    "7": ["####.", "...#.", "..#..", ".#...", ".#...", "....."],
    "8": [".##..", "#..#.", ".##..", "#..#.", ".##..", "....."],
    "9": [".##..", "#..#.", ".###.", "...#.", ".##..", "....."],
    '"': [".#.#.", ".#.#.", ".....", ".....", ".....", "....."],
    "@": [".##..", "#.##.", "#.##.", "#....", ".##..", "....."],
    "…": [".....", ".....", ".....", ".....", "#.#.#", "....."],
    ".": [".....", ".....", ".....", ".....", ".#...", "....."],
    ":": [".....", ".#...", ".....", ".#...", ".....", "....."],
    "(": ["..#..", ".#...", ".#...", ".#...", "..#..", "....."],
    ")": [".#...", "..#..", "..#..", "..#..", ".#...", "....."],
    "-": [".....", ".....", "###..", ".....", ".....", "....."],
    "'": [".#...", ".#...", ".....", ".....", ".....", "....."],
    "!": [".#...", ".#...", ".#...", ".....", ".#...", "....."],
    "_": [".....", ".....", ".....", ".....", "####.", "....."],
    "+": [".....", ".#...", "###..", ".#...", ".....", "....."],
    "\\": ["#....", "#....", ".#...", "..#..", "..#..", "....."],
    "/": ["..#..", "..#..", ".#...", "#....", "#....", "....."],
    "[": [".##..", ".#...", ".#...", ".#...", ".##..", "....."],
    "]": [".##..", "..#..", "..#..", "..#..", ".##..", "....."],
    "^": [".#...", "#.#..", ".....", ".....", ".....", "....."],
    "&": [".#...", "#.#..", ".#.#.", "#.#..", ".#.#.", "....."],
    "%": ["#..#.", "..#..", ".#...", "#....", "#..#.", "....."],
    ",": [".....", ".....", ".....", ".#...", "#....", "....."],
    "=": [".....", "###..", ".....", "###..", ".....", "....."],
    "$": [".###.", "#.#..", ".###.", "..#.#", "###..", "....."],
    "#": [".#.#.", "#####", ".#.#.", "#####", ".#.#.", "....."],
}
# Where each glyph sits on the text sheet, as ClassicSprites.Glyph reads it.
ROW0 = "abcdefghijklmnopqrstuvwxyz\"@"
ROW1 = "0123456789….:()-'!_+\\/[]^&%,=$#"

DIGITS = {  # seven segments: top, upper left, upper right, middle, lower left, lower right, bottom
    0: "1110111", 1: "0010010", 2: "1011101", 3: "1011011", 4: "0111010",
    5: "1101011", 6: "1101111", 7: "1010010", 8: "1111111", 9: "1111011",
}


def digit(sheet, x, number, colour):
    segments = DIGITS[number]
    spots = [(1, 0, 7, 2), (0, 1, 2, 5), (7, 1, 2, 5), (1, 6, 7, 1), (0, 7, 2, 5), (7, 7, 2, 5), (1, 11, 7, 2)]
    for on, (dx, dy, w, h) in zip(segments, spots):
        if on == "1":
            sheet.rect(x + dx, dy, w, h, colour)


def sheets():
    made = {}

    main = Sheet(275, 116)
    main.frame(0, 0, 275, 116, EDGE)
    main.rect(9, 20, 96, 44, PANEL)     # time and visualiser
    main.rect(109, 24, 157, 13, PANEL)  # title
    main.rect(109, 40, 104, 12, PANEL)  # rates
    main.rect(16, 72, 248, 10, PANEL)   # seek groove
    made["main"] = main

    title = Sheet(344, 87)
    title.rect(27, 0, 275, 14, ACCENT)
    title.rect(27, 15, 275, 14, EDGE)
    title.rect(27, 29, 275, 14, ACCENT)
    title.rect(27, 42, 275, 14, EDGE)
    for column, row in [(0, 0), (9, 0), (18, 0), (0, 9), (9, 9), (18, 9), (0, 18), (9, 18)]:
        title.button(column, row, 9, 9, pressed=row == 9)
    title.rect(304, 0, 8, 43, PANEL)
    title.rect(304, 44, 40, 40, EDGE)
    made["titlebar"] = title

    buttons = Sheet(136, 36)
    icons = [
        ["#..#", "#.##", "####", "#.##", "#..#"],
        ["#...", "##..", "###.", "##..", "#..."],
        ["#.#.", "#.#.", "#.#.", "#.#.", "#.#."],
        ["###.", "###.", "###.", "###.", "###."],
        ["#..#", "##.#", "####", "##.#", "#..#"],
        ["..#..", ".###.", "#####", ".....", "#####"],
    ]
    for index, (x, w, h) in enumerate([(0, 23, 18), (23, 23, 18), (46, 23, 18), (69, 23, 18), (92, 22, 18), (114, 22, 16)]):
        for pressed, y in ((False, 0), (True, h)):
            buttons.button(x, y, w, h, pressed)
            buttons.bits(x + w // 2 - 2, y + h // 2 - 2, icons[index], WHITE)
    made["cbuttons"] = buttons

    numbers = Sheet(99, 13, PANEL)
    for number in range(10):
        digit(numbers, number * 9, number, GREEN)
    made["numbers"] = numbers

    play = Sheet(42, 9, PANEL)
    play.bits(2, 1, ["#....", "##...", "###..", "####.", "###..", "##...", "#...."], GREEN)
    play.bits(11, 1, ["##.##"] * 7, GREEN)
    play.rect(20, 2, 5, 5, GREEN)
    play.rect(36, 0, 3, 9, DIM)
    play.rect(39, 0, 3, 9, GREEN)
    made["playpaus"] = play

    monoster = Sheet(58, 24, PANEL)
    for x, w in ((0, 29), (29, 27)):
        monoster.rect(x + 2, 3, w - 4, 6, GREEN)
        monoster.rect(x + 2, 15, w - 4, 6, DIM)
    made["monoster"] = monoster

    position = Sheet(307, 10, PANEL)
    position.frame(0, 0, 248, 10, EDGE)
    position.button(248, 0, 29, 10)
    position.button(278, 0, 29, 10, pressed=True)
    made["posbar"] = position

    volume = Sheet(68, 433, PANEL)
    for frame in range(28):
        level = int(65 * frame / 27)
        colour = ((0x20 + frame * 7) << 16) | ((0xE0 - frame * 5) << 8) | 0x60
        volume.rect(0, frame * 15 + 4, 68, 5, DIM)
        volume.rect(0, frame * 15 + 4, max(1, level), 5, colour)
    volume.button(0, 422, 14, 11, pressed=True)
    volume.button(15, 422, 14, 11)
    made["volume"] = volume

    toggles = Sheet(92, 85)
    for y, pressed, lit in ((0, False, False), (15, True, False), (30, False, True), (45, True, True)):
        for x, w in ((0, 28), (28, 47)):
            toggles.button(x, y, w, 15, pressed)
            toggles.rect(x + 4, y + 6, 4, 3, GREEN if lit else DIM)
    for y, lit in ((61, False), (73, True)):
        for x, pressed in ((0, False), (23, False), (46, True), (69, True)):
            toggles.button(x, y, 23, 12, pressed)
            toggles.rect(x + 3, y + 4, 4, 3, GREEN if lit else DIM)
    made["shufrep"] = toggles

    text = Sheet(155, 18, PANEL)
    for row, glyphs in enumerate((ROW0, ROW1)):
        for column, glyph in enumerate(glyphs):
            text.bits(column * 5, row * 6, FONT[glyph], GREEN)
    made["text"] = text

    equalizer = Sheet(275, 315)
    equalizer.frame(0, 0, 275, 116, EDGE)
    equalizer.rect(0, 0, 275, 14, ACCENT)
    equalizer.rect(13, 164, 209, 129, PANEL)
    made["eqmain"] = equalizer

    playlist = Sheet(280, 186)
    playlist.rect(0, 0, 280, 20, ACCENT)
    playlist.rect(0, 21, 280, 20, EDGE)
    playlist.rect(0, 42, 280, 144, BACK)
    playlist.frame(0, 42, 280, 144, EDGE)
    made["pledit"] = playlist

    general = Sheet(194, 109)
    general.rect(0, 0, 194, 20, ACCENT)
    general.rect(0, 21, 194, 20, EDGE)
    made["gen"] = general
    return made


def main():
    with zipfile.ZipFile("LucentClassic.wsz", "w", zipfile.ZIP_DEFLATED) as wsz:
        for name, sheet in sheets().items():
            wsz.writestr(name + ".bmp", sheet.bmp())
        wsz.writestr("pledit.txt", "[Text]\nNormal=#3DE0A0\nCurrent=#E8E8F0\nNormalBG=#0B0B12\nSelectedBG=#3C3C4E\nFont=Arial\n")


if __name__ == "__main__":
    main()
