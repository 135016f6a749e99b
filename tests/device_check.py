#!/usr/bin/env python3
"""Device check: runs the example under Wine with the device stand-ins (stubs/wine/run), through
each API and each ASIO sample type, and fails unless frames were captured and rendered and the
output holds the input's 440 Hz tone."""
import math, os, platform, re, struct, subprocess, sys, tempfile

RUN = os.path.join(os.path.dirname(os.path.abspath(__file__)), '..', 'stubs', 'wine', 'run')
RUNS = [
    ['wasapi', 'directsound', '48000', '2', '3'],
    ['wave', 'wave', '48000', '2', '3'],
    ['wasapi', 'wasapi', '16000', '1', '3'],  # not the device's format: WASAPI capture converts
]
if platform.machine() != 'aarch64':  # the ASIO stand-in is built for x86_64 only
    RUNS += [
        ['asio', 'asio', '48000', '2', '3'],
        ['asio', 'asio', '16000', '1', '3'],  # both providers resample and convert
        ['asio', 'asio', '48000', '2', '3', 'Float32LSB'],
        ['asio', 'asio', '48000', '2', '3', 'Int16LSB'],
    ]


def tone(path, rate=44100, frequency=440, block=220):
    """The seconds of sound in the output, its frequency, and how much of it is a sine at the
    tone's frequency (the median over short blocks, 1 for a clean tone). The null device under
    the stand-in sets no pace, so render runs dry between frames: digital silence is left out."""
    data = open(path, 'rb').read() if os.path.exists(path) else b''
    sound = [x for x in struct.unpack('<%dh' % (len(data) // 2), data)[::2] if x]
    crossings = sum((a < 0) != (b < 0) for a, b in zip(sound, sound[1:]))
    coefficient, shares = 2 * math.cos(2 * math.pi * frequency / rate), [0.0]
    for start in range(0, len(sound) - block + 1, block):
        samples, s1, s2 = sound[start:start + block], 0.0, 0.0
        for x in samples:
            s1, s2 = x + coefficient * s1 - s2, s1
        shares.append(2 * (s1 * s1 + s2 * s2 - coefficient * s1 * s2) / (block * sum(x * x for x in samples)))
    return len(sound) / rate, crossings * rate / 2 / max(len(sound), 1), sorted(shares)[len(shares) // 2]


def check(args, folder):
    output = os.path.join(folder, '_'.join(args) + '.raw')
    sample_type = {'STUB_ASIO_SAMPLE_TYPE': args[5]} if len(args) > 5 else {}
    result = subprocess.run([RUN] + args[:5], env=dict(os.environ, OUTPUT=output, **sample_type), capture_output=True, text=True, timeout=600)
    counts = re.findall(r'Captured (\d+) frames \(\d+ bytes\), rendered (\d+) frames', result.stdout)
    seconds, frequency, sine = tone(output)
    ok = result.returncode == 0 and counts and '0' not in counts[-1] and seconds > 0.5 and abs(frequency - 440) < 44 and sine > 0.9
    ok = ok and (args[0] != 'asio' or 'Label: ASIO Stand-in' in result.stdout)  # the driver's name
    if not ok:
        print(result.stdout + result.stderr[-3000:])
    print('%s %s: exit %d, frames captured/rendered %s, %.1f s of sound at %.0f Hz, sine %.2f' % ('ok' if ok else 'FAIL', ' '.join(args), result.returncode, counts[-1:], seconds, frequency, sine))
    return ok


if __name__ == '__main__':
    with tempfile.TemporaryDirectory() as folder:
        passed = sum(check(args, folder) for args in RUNS)
    print('%d passed, %d failed' % (passed, len(RUNS) - passed))
    sys.exit(passed != len(RUNS))
