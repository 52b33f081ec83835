#!/bin/bash
# Stand-in for the web (video pages, file hosts, torrent web seeds, radio streams, Hugging Face):
# makes small media in DIR and serves DIR on http://127.0.0.1:PORT/ (python3's http.server), with an
# endless MP3 radio stream at /live.mp3 (made by ffmpeg for each listener).
# Usage: media-server.sh DIR [PORT]   (stop it by killing its process group)
set -e
dir=${1:?usage: media-server.sh DIR [PORT]}; port=${2:-8765}
here=$(cd "$(dirname "$0")" && pwd)
ff=/usr/bin/ffmpeg
mkdir -p "$dir"; cd "$dir"
if [ ! -f clip.mp4 ]; then
    # Speech for the speech-to-text job, over a 20 s 720p test picture (about 13 MB, so "shrink to 10 MB" has work; WE_CLIP_BITRATE makes it smaller).
    espeak-ng -w s1.wav "Hello from the test clip. This sentence is spoken by e speak."
    espeak-ng -w s2.wav "After a pause, a second sentence follows."
    $ff -v error -y -i s1.wav -i s2.wav -filter_complex "[0:a]apad=pad_dur=2[a];[a][1:a]concat=n=2:v=0:a=1" speech.wav
    rm s1.wav s2.wav
    $ff -v error -y -f lavfi -i testsrc2=s=1280x720:r=25:d=20 -i speech.wav -af apad -t 20 \
        -c:v libx264 -preset ultrafast -b:v ${WE_CLIP_BITRATE:-5M} -c:a aac -b:a 128k -shortest clip.mp4
    echo '<html><head><title>Test clip</title></head><body><video src="clip.mp4" controls></video></body></html>' > watch.html
    # A song: the voice in the centre (karaoke takes it out), a different tone on each side, tagged.
    $ff -v error -y -i speech.wav -f lavfi -i sine=f=330:d=12 -f lavfi -i sine=f=550:d=12 \
        -filter_complex "[0:a]apad,atrim=0:12,aresample=44100[v];[1:a][2:a]amerge=inputs=2[t];[v]pan=stereo|c0=c0|c1=c0[vs];[vs][t]amix=inputs=2[o]" \
        -map "[o]" -c:a libmp3lame -b:a 192k -metadata title="Test Song" -metadata artist="Test Artist" song.mp3
    head -c 300000 /dev/urandom > tools.zip
    cp "$here/speech-model/"*.bin .
    python3 - "$port" <<'PY'
import hashlib, struct, sys
port = sys.argv[1]
# A one-pattern ProTracker module: a square-wave sample playing a short tune on two channels.
sample = (b"\x40" * 16 + b"\xc0" * 16) * 32
hdr = b"mediajobs tune".ljust(20, b"\0")
hdr += b"square".ljust(22, b"\0") + struct.pack(">HBBHH", len(sample) // 2, 0, 64, 0, len(sample) // 2)
hdr += (b"\0" * 22 + struct.pack(">HBBHH", 0, 0, 0, 0, 1)) * 30
hdr += bytes([1, 127]) + bytes(128) + b"M.K."
periods = [428, 381, 339, 320, 285, 254, 226, 214]
rows = b""
for r in range(64):
    for ch in range(4):
        if ch < 2 and r % 4 == 0:
            p = periods[(r // 4 + ch * 2) % 8]
            rows += bytes([(1 & 0xF0) | (p >> 8), p & 0xFF, (1 & 0x0F) << 4 | 0, 0])
        else:
            rows += bytes(4)
open("tune.mod", "wb").write(hdr + rows + sample)
# A .torrent of clip.mp4 whose only source is this server (a web seed).
def benc(x):
    if isinstance(x, int): return b"i%de" % x
    if isinstance(x, str): x = x.encode()
    if isinstance(x, bytes): return b"%d:%s" % (len(x), x)
    if isinstance(x, list): return b"l" + b"".join(map(benc, x)) + b"e"
    return b"d" + b"".join(benc(k) + benc(x[k]) for k in sorted(x)) + b"e"
data = open("clip.mp4", "rb").read()
plen = 262144
pieces = b"".join(hashlib.sha1(data[i:i + plen]).digest() for i in range(0, len(data), plen))
t = {"info": {"name": "seeded clip.mp4", "length": len(data), "piece length": plen, "pieces": pieces},
     "url-list": ["http://127.0.0.1:%s/clip.mp4" % port]}
open("clip.torrent", "wb").write(benc(t))
PY
fi
exec python3 - "$port" <<'PY'
import http.server, subprocess, sys
class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/live.mp3": return super().do_GET()
        self.send_response(200)
        self.send_header("Content-Type", "audio/mpeg")
        self.end_headers()
        ff = subprocess.Popen(["/usr/bin/ffmpeg", "-v", "error", "-re", "-f", "lavfi", "-i", "sine=f=440:r=44100",
            "-c:a", "libmp3lame", "-b:a", "128k", "-f", "mp3", "-"], stdout=subprocess.PIPE)
        try:
            while True:
                chunk = ff.stdout.read(4096)
                if not chunk: break
                self.wfile.write(chunk)
        except OSError: pass
        finally: ff.kill(); ff.wait()
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
PY
