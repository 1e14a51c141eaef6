# Stands in for the game's client data: writes data/things/860/Tibia.dat, Tibia.spr and Tibia.otfi (hosts.md §4).
"""Usage: python3 things.py CLIENT_FOLDER

Every creature id 1..700 gets drawable art. Ids 128..160 are outfits: a little figure in grey
(layer 0) with a colour mask (layer 1) marking head, body, legs and feet, 4 directions and
2 addons. The other ids are plain creatures whose shape and colour follow the id. Identical
tiles share one sprite id, so the files stay small."""
import os
import struct
import sys

CREATURES = 700
OUTFITS = range(128, 161)
TILE = 32
NORTH, EAST, SOUTH, WEST = range(4)

# The exact mask colours SpriteRenderer multiplies by the look's colours.
MASK = {'H': (255, 255, 0), 'B': (255, 0, 0), 'L': (0, 255, 0), 'F': (0, 0, 255)}


class Grid:
    """A square field of one-letter labels that a palette turns into pixels; drawing is shifted by origin."""

    def __init__(self, size=TILE):
        self.size = size
        self.origin = (0, 0)
        self.cells = [[None] * size for _ in range(size)]

    def put(self, x, y, label):
        x, y = x + self.origin[0], y + self.origin[1]
        if 0 <= x < self.size and 0 <= y < self.size:
            self.cells[y][x] = label

    def rect(self, x0, y0, x1, y1, label):
        for y in range(y0, y1 + 1):
            for x in range(x0, x1 + 1):
                self.put(x, y, label)

    def ellipse(self, cx, cy, rx, ry, label):
        for y in range(int(cy - ry), int(cy + ry) + 1):
            for x in range(int(cx - rx), int(cx + rx) + 1):
                if ((x - cx) / rx) ** 2 + ((y - cy) / ry) ** 2 <= 1.0:
                    self.put(x, y, label)

    def mirrored(self):
        grid = Grid(self.size)
        grid.cells = [list(reversed(row)) for row in self.cells]
        return grid

    def outlined(self):
        """Empty cells touching a drawn one become outline 'O'."""
        grid = Grid(self.size)
        grid.cells = [row[:] for row in self.cells]
        for y in range(self.size):
            for x in range(self.size):
                if self.cells[y][x] is None and any(
                        0 <= x + dx < self.size and 0 <= y + dy < self.size and self.cells[y + dy][x + dx] not in (None, 'O')
                        for dx, dy in ((1, 0), (-1, 0), (0, 1), (0, -1))):
                    grid.cells[y][x] = 'O'
        return grid


def shade(colour, x, y, cells):
    """Light from the top left: edge cells facing it are brighter, the others' far edges darker."""
    label, last = cells[y][x], len(cells) - 1
    factor = 1.0
    if x > 0 and cells[y][x - 1] != label or y > 0 and cells[y - 1][x] != label:
        factor = 1.15
    elif x < last and cells[y][x + 1] != label or y < last and cells[y + 1][x] != label:
        factor = 0.8
    return tuple(min(255, int(c * factor)) for c in colour)


def paint(grid, palette, shaded=True):
    """RGBA rows (lists of 4-tuples) for the labels the palette names; others stay transparent."""
    rows = []
    for y in range(grid.size):
        row = []
        for x in range(grid.size):
            colour = palette.get(grid.cells[y][x])
            if colour is None:
                row.append((0, 0, 0, 0))
                continue
            alpha = colour[3] if len(colour) > 3 else 255
            rgb = shade(colour[:3], x, y, grid.cells) if shaded and grid.cells[y][x] != 'O' else colour[:3]
            row.append(rgb + (alpha,))
        rows.append(row)
    return rows


def doubled(rows):
    return [[pixel for pixel in row for _ in (0, 1)] for row in rows for _ in (0, 1)]


# Outfits: greys take the look's colours through the mask; skin, eyes and outline stay as drawn.
FIGURE = {'H': (205, 205, 205), 'B': (225, 225, 225), 'L': (195, 195, 195), 'F': (165, 165, 165),
          'S': (238, 190, 150), 'E': (30, 30, 40), 'O': (34, 28, 24), 'W': (130, 86, 44)}


def canvas(size):
    """A 2x2 outfit stands at the bottom middle of its 64x64 canvas, like a 1x1 one, with wings behind."""
    grid = Grid(size * TILE)
    if size == 2:
        # Wings rising behind the shoulders, widest at the top.
        for y in range(34, 53):
            span = 4 + (52 - y) * 10 // 18
            grid.rect(27 - span, y, 27, y, 'L')
            grid.rect(36, y, 36 + span, y, 'L')
        grid.origin = (16, 32)
    return grid


def figure(outfit, direction, size):
    """The base figure of one outfit in one direction; the style follows the outfit id."""
    style = outfit - OUTFITS[0]
    hair, lower, top = style % 3, (style // 3) % 3, (style // 9) % 4
    grid = canvas(size)
    # Arms first, so the body covers their inner edge.
    grid.rect(8, 13, 9, 19, 'B')
    grid.rect(22, 13, 23, 19, 'B')
    grid.rect(8, 20, 9, 21, 'S')
    grid.rect(22, 20, 23, 21, 'S')
    if lower == 0:
        # Trousers with a gap between the legs.
        grid.rect(11, 21, 14, 27, 'L')
        grid.rect(17, 21, 20, 27, 'L')
    elif lower == 1:
        # A skirt widening towards the knees.
        for y in range(21, 26):
            grid.rect(11 - (y - 21) // 2, y, 20 + (y - 21) // 2, y, 'L')
        grid.rect(12, 26, 14, 27, 'S')
        grid.rect(17, 26, 19, 27, 'S')
    else:
        # A robe reaching the feet, in the body's colour.
        for y in range(21, 28):
            grid.rect(11 - (y - 21) // 3, y, 20 + (y - 21) // 3, y, 'B')
        grid.rect(12, 24, 19, 25, 'L')
    grid.rect(11, 12, 20, 20, 'B')
    if top == 1:
        grid.rect(8, 12, 23, 14, 'B')           # shoulder pads
    elif top == 2:
        grid.rect(13, 12, 18, 20, 'L')          # a vest over the shirt
    elif top == 3:
        grid.rect(10, 19, 21, 20, 'F')          # a belt
    grid.rect(10, 28, 14, 30, 'F')
    grid.rect(17, 28, 21, 30, 'F')
    # Head: hair on top, face below, seen from the front, the side or the back.
    grid.ellipse(15.5, 7.5, 4.5, 4.5, 'H')
    if direction == SOUTH:
        grid.rect(13, 7, 18, 11, 'S')
        grid.put(14, 9, 'E')
        grid.put(17, 9, 'E')
    elif direction == EAST:
        grid.rect(15, 7, 19, 11, 'S')
        grid.put(18, 9, 'E')
    if hair == 1:
        # Long hair falling on the shoulders (behind the face).
        grid.rect(11, 8, 12, 14, 'H')
        grid.rect(19 if direction != EAST else 11, 8, 20 if direction != EAST else 12, 14, 'H')
    elif hair == 2:
        # A tuft on top.
        grid.rect(14, 1, 17, 3, 'H')
    return grid.mirrored() if direction == WEST else grid


def addon(number, direction, size):
    """Addon 1 is a hat (tinted with the head colour), addon 2 a staff whose orb takes the body colour."""
    grid = Grid(size * TILE)
    grid.origin = (16, 32) if size == 2 else (0, 0)
    if number == 1:
        grid.rect(10, 3, 21, 4, 'H')
        grid.rect(12, 0, 19, 2, 'H')
    else:
        grid.rect(25, 6, 25, 30, 'W')
        grid.ellipse(25, 4.5, 2.2, 2.2, 'B')
    return grid.mirrored() if direction == WEST else grid


# Creatures: eight shapes times twelve colours, repeated along the ids.
HUES = [(200, 60, 50), (60, 160, 70), (70, 100, 200), (210, 170, 50), (150, 80, 180), (90, 180, 190),
        (140, 100, 60), (220, 120, 160), (120, 120, 130), (240, 140, 40), (40, 120, 110), (180, 200, 80)]


def creature(shape):
    grid = Grid()
    if shape == 0:      # slime
        grid.ellipse(16, 22, 11, 8, 'C')
        grid.rect(5, 24, 27, 29, 'C')
        grid.ellipse(12, 21, 2, 2.5, 'W')
        grid.ellipse(20, 21, 2, 2.5, 'W')
        grid.put(12, 22, 'K')
        grid.put(20, 22, 'K')
    elif shape == 1:    # four-legged beast
        grid.ellipse(14, 18, 10, 6, 'C')
        for x in (6, 10, 17, 21):
            grid.rect(x, 22, x + 2, 29, 'D')
        grid.ellipse(25, 12, 5, 5, 'C')
        grid.rect(27, 6, 28, 8, 'Y')
        grid.put(26, 11, 'K')
        grid.rect(2, 14, 4, 15, 'D')
    elif shape == 2:    # bird
        grid.ellipse(15, 19, 8, 7, 'C')
        grid.ellipse(7, 16, 4, 7, 'D')
        grid.ellipse(23, 16, 4, 7, 'D')
        grid.ellipse(15, 10, 5, 5, 'C')
        grid.rect(15, 12, 17, 13, 'Y')
        grid.put(13, 9, 'K')
        grid.put(17, 9, 'K')
        grid.rect(12, 26, 13, 29, 'Y')
        grid.rect(17, 26, 18, 29, 'Y')
    elif shape == 3:    # snake
        for i, (x, y) in enumerate([(5, 27), (9, 25), (13, 26), (17, 27), (21, 25), (23, 21), (21, 17),
                                    (17, 15), (14, 12), (15, 8)]):
            grid.ellipse(x, y, 3.2, 3.2, 'C' if i % 2 else 'D')
        grid.put(14, 7, 'K')
        grid.rect(17, 9, 19, 9, 'Y')
    elif shape == 4:    # ghost, see-through
        grid.ellipse(16, 14, 10, 10, 'G')
        grid.rect(6, 14, 26, 25, 'G')
        for x in range(6, 27, 5):
            grid.rect(x, 26, x + 2, 28, 'G')
        grid.ellipse(12, 13, 2, 3, 'K')
        grid.ellipse(20, 13, 2, 3, 'K')
    elif shape == 5:    # spider
        for y in (14, 18, 22):
            grid.rect(3, y, 28, y, 'D')
            grid.rect(3, y, 3, y + 4, 'D')
            grid.rect(28, y, 28, y + 4, 'D')
        grid.ellipse(16, 18, 8, 7, 'C')
        grid.ellipse(16, 11, 5, 4, 'C')
        grid.put(14, 11, 'W')
        grid.put(18, 11, 'W')
    elif shape == 6:    # horned biped
        grid.rect(11, 14, 20, 23, 'C')
        grid.rect(8, 14, 9, 22, 'D')
        grid.rect(22, 14, 23, 22, 'D')
        grid.rect(11, 24, 14, 29, 'D')
        grid.rect(17, 24, 20, 29, 'D')
        grid.ellipse(15.5, 9, 5, 5, 'C')
        grid.rect(9, 2, 10, 6, 'Y')
        grid.rect(21, 2, 22, 6, 'Y')
        grid.put(13, 9, 'W')
        grid.put(18, 9, 'W')
    else:               # floating eye with fins
        grid.ellipse(16, 16, 10, 10, 'C')
        grid.ellipse(4, 16, 3, 6, 'D')
        grid.ellipse(28, 16, 3, 6, 'D')
        grid.ellipse(16, 15, 5, 5, 'W')
        grid.ellipse(16, 15, 2.5, 2.5, 'K')
    return grid


def creature_palette(hue):
    dark = tuple(c * 2 // 3 for c in hue)
    return {'C': hue, 'D': dark, 'G': hue + (170,), 'W': (245, 245, 245), 'K': (20, 20, 20),
            'Y': (235, 215, 150), 'O': (30, 25, 25)}


class Sprites:
    """Collects tiles, giving identical ones one id; an empty tile is id 0 (no art)."""

    def __init__(self):
        self.ids = {}
        self.payloads = []

    def add(self, pixels):
        if all(pixel[3] == 0 for pixel in pixels):
            return 0
        key = bytes(channel for pixel in pixels for channel in pixel)
        if key not in self.ids:
            self.payloads.append(encode(pixels))
            self.ids[key] = len(self.payloads)
        return self.ids[key]

    def add_image(self, rows, size):
        """Ids of a size x size image, indexed [hh][ww]: tile (0, 0) is the bottom-right one."""
        tiles = [[0] * size for _ in range(size)]
        for hh in range(size):
            for ww in range(size):
                x0, y0 = (size - 1 - ww) * TILE, (size - 1 - hh) * TILE
                tiles[hh][ww] = self.add([rows[y0 + y][x0 + x] for y in range(TILE) for x in range(TILE)])
        return tiles


def encode(pixels):
    """Runs of (transparent count, coloured count, coloured RGBA) over the 1024 pixels."""
    out = bytearray()
    i = 0
    while i < len(pixels):
        start = i
        while i < len(pixels) and pixels[i][3] == 0:
            i += 1
        transparent = i - start
        start = i
        while i < len(pixels) and pixels[i][3] != 0:
            i += 1
        out += struct.pack('<HH', transparent, i - start)
        for pixel in pixels[start:i]:
            out += bytes(pixel)
    return bytes(out)


def record(width, layers, px, py, tiles):
    """A dat record without flags; tiles[z..][y][x][layer] gives the [hh][ww] tile ids."""
    data = bytearray([0xFF, width, width])
    if width > 1:
        data.append(width * TILE)
    data += bytes([layers, px, py, 1, 1])
    for y in range(py):
        for x in range(px):
            for layer in range(layers):
                for hh in range(width):
                    for ww in range(width):
                        data += struct.pack('<I', tiles[y][x][layer][hh][ww])
    return bytes(data)


def outfit_record(outfit, sprites):
    size = 2 if outfit % 5 == 0 else 1
    tiles = []
    for y in range(3):
        row = []
        for direction in range(4):
            grid = figure(outfit, direction, size) if y == 0 else addon(y, direction, size)
            picture = paint(grid.outlined(), FIGURE)
            mask = paint(grid, MASK, shaded=False)
            row.append([sprites.add_image(picture, size), sprites.add_image(mask, size)])
        tiles.append(row)
    return record(size, 2, 4, 3, tiles)


def creature_record(number, sprites, cache):
    shape, hue = number % 8, (number // 8) % len(HUES)
    # A quarter of the colours come as big 2x2 creatures.
    size = 2 if hue % 4 == 3 else 1
    key = (shape, hue, size)
    if key not in cache:
        grid = creature(shape).outlined()
        images = []
        for turned in (grid, grid.mirrored()):
            rows = paint(turned, creature_palette(HUES[hue]))
            images.append(sprites.add_image(doubled(rows) if size == 2 else rows, size))
        # North, east and south show the same side; west is its mirror.
        cache[key] = record(size, 1, 4, 1, [[[images[0]], [images[0]], [images[0]], [images[1]]]])
    return cache[key]


def main(folder):
    sprites = Sprites()
    cache = {}
    creatures = [outfit_record(n, sprites) if n in OUTFITS else creature_record(n, sprites, cache)
                 for n in range(1, CREATURES + 1)]
    # One ground item (flag 0x00 carries its speed), one effect and one missile, so every kind
    # of record is present for readers that walk them all.
    ground = sprites.add([(90, 140, 70, 255)] * (TILE * TILE))
    item = bytes([0x00]) + struct.pack('<H', 150) + bytes([0xFF, 1, 1, 1, 1, 1, 1, 1]) + struct.pack('<I', ground)
    simple = bytes([0xFF, 1, 1, 1, 1, 1, 1, 1]) + struct.pack('<I', 0)
    dat = struct.pack('<IHHHH', 0x4A7C0860, 100, CREATURES, 1, 1) + item + b''.join(creatures) + simple + simple

    spr = bytearray(struct.pack('<II', 0x4A7C0860, len(sprites.payloads)))
    address = 8 + 4 * len(sprites.payloads)
    for payload in sprites.payloads:
        spr += struct.pack('<I', address)
        address += 5 + len(payload)
    for payload in sprites.payloads:
        # Colour key magenta, then the payload size.
        spr += bytes([255, 0, 255]) + struct.pack('<H', len(payload)) + payload

    target = os.path.join(folder, 'data', 'things', '860')
    os.makedirs(target, exist_ok=True)
    with open(os.path.join(target, 'Tibia.dat'), 'wb') as f:
        f.write(dat)
    with open(os.path.join(target, 'Tibia.spr'), 'wb') as f:
        f.write(spr)
    # OTClient's options for this layout: 32-bit sprite ids and RGBA pixels.
    with open(os.path.join(target, 'Tibia.otfi'), 'w', newline='\n') as f:
        f.write('DatSpr\n  extended: true\n  transparency: true\n')


if __name__ == '__main__':
    main(sys.argv[1])
