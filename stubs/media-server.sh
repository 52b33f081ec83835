#!/bin/bash
# Stand-in for the web (video pages, file hosts, torrent web seeds, radio streams, Hugging Face):
# makes small media in DIR and serves DIR on http://127.0.0.1:PORT/ (python3's http.server), with an
# endless MP3 radio stream at /live.mp3 (made by ffmpeg for each listener); and for the web jobs
# (the puck feed, the radio directory, a podcast, the update site, a page of pictures, a round-up of
# recipes) files in each service's format, served the same on https://localhost:PORT+1/ with a
# certificate made once per user (~/.cache/we-stand-in) and given to Mono's trust store (cert-sync
# --user: the user store then holds only it; Mono checks a name, not 127.0.0.1, hence localhost).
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
if [ ! -f page/photo.jpg ]; then
    mkdir -p page podcast tls
    # Pictures for the page: four of them well over 6 KB, and one small icon the job leaves out.
    $ff -v error -y -f lavfi -i testsrc2=s=800x600 -frames:v 1 page/photo.jpg
    $ff -v error -y -f lavfi -i testsrc=s=320x240 -frames:v 1 page/small.png
    $ff -v error -y -f lavfi -i testsrc=s=1280x720 -frames:v 1 page/large.png
    $ff -v error -y -f lavfi -i mandelbrot=s=640x480 -frames:v 1 page/fractal.webp
    $ff -v error -y -f lavfi -i color=c=red:s=16x16 -frames:v 1 page/icon.gif
    $ff -v error -y -f lavfi -i sine=f=523:d=6 -c:a libmp3lame -b:a 64k podcast/ep1.mp3
    $ff -v error -y -f lavfi -i sine=f=659:d=8 -c:a libmp3lame -b:a 64k podcast/ep2.mp3
    openssl ecparam -name prime256v1 -genkey -noout -out tls/update-test.key
fi
# One certificate per user for every run: Mono's store files a certificate under its subject's hash,
# so a second "localhost" certificate would replace the first while a run still uses it.
certs=${XDG_CACHE_HOME:-$HOME/.cache}/we-stand-in; mkdir -p "$certs"
(
    flock 9
    if [ ! -f "$certs/cert.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$certs/key.pem" -out "$certs/cert.pem" -subj /CN=localhost \
            -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" 2>/dev/null
    fi
    # cert-sync makes the user store hold exactly this list; a store holding another "localhost"
    # (an earlier run's) drops it on the first pass and takes this one on the second.
    cert-sync --user "$certs/cert.pem" >/dev/null; cert-sync --user "$certs/cert.pem" >/dev/null
) 9>"$certs/.lock"
# The files whose content carries the port or today's date are made again at each start.
python3 - "$port" <<'PY'
import base64, datetime, hashlib, io, json, os, subprocess, sys, zipfile
port = int(sys.argv[1]); web = "http://127.0.0.1:%d" % port
def put(path, text):
    os.makedirs(os.path.dirname(path) or ".", exist_ok=True)
    open(path, "w", encoding="utf-8").write(text)
# The puck feed: {"record", "games": [...]}, times in UTC, tonight, tomorrow, later this week and beyond it.
today = datetime.datetime.now().astimezone().replace(hour=0, minute=0, second=0, microsecond=0)
def game(gid, days, hm, away, home, win_away, pick, odds, goalies, injuries=([], []), votes=(0, 0, 0), reason=""):
    names = {"TOR": "Toronto Maple Leafs", "BOS": "Boston Bruins", "MTL": "Montréal Canadiens", "NYR": "New York Rangers",
             "EDM": "Edmonton Oilers", "VAN": "Vancouver Canucks", "COL": "Colorado Avalanche", "DAL": "Dallas Stars",
             "CHI": "Chicago Blackhawks", "DET": "Detroit Red Wings"}
    start = today + datetime.timedelta(days=days, hours=hm[0], minutes=hm[1])
    side = {"": "", away: "away", home: "home"}[pick]
    return {"id": gid, "start": start.astimezone(datetime.timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
            "awayAbbrev": away, "homeAbbrev": home, "awayName": names[away], "homeName": names[home],
            "pickSide": side, "pickName": names[pick] if pick else "", "pickAbbrev": pick, "reason": reason,
            "awayWin": win_away, "homeWin": 100 - win_away if win_away else 0, "awayOdds": odds[0], "homeOdds": odds[1],
            "awayGoalie": goalies[0][0], "awayGoalieStatus": goalies[0][1], "homeGoalie": goalies[1][0], "homeGoalieStatus": goalies[1][1],
            "awayInjuries": injuries[0], "homeInjuries": injuries[1], "votesTotal": votes[0], "votesAway": votes[1], "votesHome": votes[2]}
feed = {"record": "Model record this season: 287-198 (59.2%)", "games": [
    game(2026020501, 0, (19, 0), "TOR", "BOS", 44, "BOS", ("+125", "-145"), (("Joseph Woll", "confirmed"), ("Jeremy Swayman", "confirmed")),
         (["Auston Matthews (upper body, day-to-day)"], []), (1840, 38, 62), "Boston has won 7 of its last 9 at home and Swayman is rested."),
    game(2026020502, 0, (19, 30), "MTL", "NYR", 41, "NYR", ("+140", "-165"), (("Sam Montembeault", "expected"), ("Igor Shesterkin", "confirmed")),
         ([], ["Chris Kreider (back, out)"]), (920, 45, 55), "The Rangers' power play is top five over the last month."),
    game(2026020503, 0, (22, 0), "EDM", "VAN", 0, "", ("", ""), (("", ""), ("Thatcher Demko", "expected"))),
    game(2026020510, 1, (19, 0), "CHI", "DET", 38, "DET", ("+160", "-190"), (("Spencer Knight", ""), ("Cam Talbot", ""))),
    game(2026020511, 1, (20, 0), "COL", "DAL", 52, "COL", ("-110", "-110"), (("Mackenzie Blackwood", "expected"), ("Jake Oettinger", "expected"))),
    game(2026020520, 3, (19, 0), "BOS", "TOR", 47, "TOR", ("+105", "-125"), (("Jeremy Swayman", ""), ("Anthony Stolarz", ""))),
    game(2026020530, 8, (19, 0), "DAL", "EDM", 49, "EDM", ("+100", "-120"), (("", ""), ("", ""))),
]}
put("puck/feed.json", json.dumps(feed, ensure_ascii=False, indent=1))
# The radio directory (radio-browser's JSON): its mirror list, and stations whose streams are /live.mp3 here.
put("json/servers", json.dumps([{"ip": "127.0.0.1", "name": "localhost:%d" % (port + 1)}]))
def station(name, cc, country, tags, clicks):
    return {"changeuuid": hashlib.md5(("c" + name).encode()).hexdigest(), "stationuuid": hashlib.md5(name.encode()).hexdigest(),
            "name": name, "url": web + "/live.mp3", "url_resolved": web + "/live.mp3", "homepage": web + "/page/index.html",
            "favicon": "", "tags": tags, "country": country, "countrycode": cc, "language": "english", "codec": "MP3",
            "bitrate": 128, "lastcheckok": 1, "clickcount": clicks, "votes": clicks // 3}
jazz = [station("Stand-in Jazz FM", "US", "The United States Of America", "jazz,smooth jazz", 5120),
        station("Late Night Jazz Radio", "DE", "Germany", "jazz,bebop", 2210),
        station("Jazz Lounge 24", "FR", "France", "jazz,lounge", 980)]
put("json/stations/search", json.dumps(jazz))
put("json/stations/topclick/40", json.dumps([station("Stand-in Hits Radio", "GB", "The United Kingdom", "pop,hits", 9001)] + jazz))
# A podcast (RSS 2.0 with iTunes durations, RFC 822 dates with letter zones), and a "feed" that is not XML.
put("podcast/feed.xml", """<?xml version="1.0" encoding="UTF-8"?>
<rss version="2.0" xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd">
<channel><title>Stand-in Tones Podcast</title><link>%(w)s/page/index.html</link><description>Short test tones.</description>
<item><title>Episode 2: Higher</title><enclosure url="%(w)s/podcast/ep2.mp3" length="64000" type="audio/mpeg"/><pubDate>Tue, 08 Dec 2026 09:30:00 EST</pubDate><itunes:duration>0:08</itunes:duration></item>
<item><title>Episode 1: A Tone</title><enclosure url="%(w)s/podcast/ep1.mp3" length="48000" type="audio/mpeg"/><pubDate>Tue, 01 Dec 2026 14:00:00 GMT</pubDate><itunes:duration>6</itunes:duration></item>
<item><title>Show notes only</title><link>%(w)s/page/index.html</link></item>
</channel></rss>
""" % {"w": web})
put("podcast/broken.rss", "<rss version=\"2.0\"><channel><title>Half a feed & no end")
# A page with pictures: og:image, a srcset (the largest is taken), a lazy picture, a linked one, and a small icon.
put("page/index.html", """<!doctype html><html><head><meta charset="utf-8"><title>Stand-in picture page</title>
<meta property="og:image" content="%(w)s/page/photo.jpg"></head><body><h1>Pictures</h1>
<img src="small.png" srcset="small.png 320w, large.png 1280w" alt="test card">
<img data-src="fractal.webp" src="icon.gif" alt="fractal">
<p><a href="photo.jpg?full=1">The photo, full size</a> <img src="icon.gif" alt="icon"></p></body></html>
""" % {"w": web})
# A round-up page: a JSON-LD ItemList of two recipe pages, each with its Recipe.
recipes = [("pancakes", "Pancakes", ["2 eggs", "1 cup flour"]), ("tomato-soup", "Tomato Soup", ["6 tomatoes", "1 onion"])]
steps = {"pancakes": [{"@type": "HowToStep", "text": "Mix &amp; fry."}], "tomato-soup": ["Cook it."]}
items = [{"@type": "ListItem", "position": i + 1, "url": "%s/page/recipe/%s.html" % (web, r[0])} for i, r in enumerate(recipes)]
put("page/roundup.html", '<html><head><title>Two quick dinners</title><script type="application/ld+json">%s</script></head>'
    '<body><h1>Two quick dinners</h1><p>%s</p></body></html>' % (json.dumps({"@type": "ItemList", "itemListElement": items}), "Two dinners for a weeknight, each ready in half an hour. " * 5))
for slug, name, ing in recipes:
    put("page/recipe/%s.html" % slug, '<html><head><script type="application/ld+json">%s</script></head><body></body></html>'
        % json.dumps({"@type": "Recipe", "name": name, "recipeIngredient": ing, "recipeInstructions": steps[slug]}))
# The update site: a newer version, and its package with checksum and signature. The signature is made
# with a key made here (tls/update-test.key), which no build carries: only a test may add it.
put("site/VERSION.txt", "1.1.0\n")
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w") as z: z.writestr("README.txt", "stand-in update package\n")
os.makedirs("site/update", exist_ok=True)
open("site/update/app-1.1.0.zip", "wb").write(buf.getvalue())
sha = hashlib.sha256(buf.getvalue()).hexdigest()
put("site/update/app-1.1.0.sha256.txt", sha + "  app-1.1.0.zip\n")
msg = ("WinampEverything update|1.1.0|app-1.1.0.zip|" + sha).encode()
der = subprocess.run(["openssl", "dgst", "-sha256", "-sign", "tls/update-test.key"], input=msg, capture_output=True, check=True).stdout
def ints(d):  # the DER SEQUENCE of r and s, as 32-byte big-endian numbers
    i, out = 2 if d[1] < 0x80 else 3, b""
    for _ in range(2):
        n = d[i + 1]; out += int.from_bytes(d[i + 2:i + 2 + n], "big").to_bytes(32, "big"); i += 2 + n
    return out
put("site/update/app-1.1.0.sig", base64.b64encode(ints(der)).decode())
pub = subprocess.run(["openssl", "ec", "-in", "tls/update-test.key", "-pubout", "-outform", "DER"], capture_output=True, check=True).stdout
put("tls/update-test-key.txt", base64.b64encode(pub[-64:]).decode())
PY
exec python3 - "$port" "$certs" <<'PY'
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
import ssl, threading
tls = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) + 1), Handler)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER); ctx.load_cert_chain(sys.argv[2] + "/cert.pem", sys.argv[2] + "/key.pem")
tls.socket = ctx.wrap_socket(tls.socket, server_side=True)
threading.Thread(target=tls.serve_forever, daemon=True).start()
http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
PY
