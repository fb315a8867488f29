# Stand-in for the bot's stop script: ends (SIGTERM) the bot processes that main.py
# recorded in data/bot.pids and that still run, and logs each one to data/bot.log.
import os, signal

with open(os.path.join("data", "bot.pids")) as pids, open(os.path.join("data", "bot.log"), "a") as log:
    for pid in [int(line) for line in pids if line.strip()]:
        try:
            os.kill(pid, signal.SIGTERM)
        except ProcessLookupError:
            continue
        log.write("stopped pid=%d\n" % pid)
