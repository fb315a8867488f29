# Stand-in for the FennoDex Bot: logs how it was started, records its pid under data/
# for stop_all_processes.py, then runs until it is stopped.
import os, sys, time

os.makedirs("data", exist_ok=True)
with open(os.path.join("data", "bot.log"), "a") as log:
    log.write("started pid=%d args=%s cwd=%s PYTHONHOME=%s PYTHONPATH=%s\n" % (
        os.getpid(), sys.argv, os.getcwd(), os.environ.get("PYTHONHOME"), os.environ.get("PYTHONPATH")))
with open(os.path.join("data", "bot.pids"), "a") as pids:
    pids.write("%d\n" % os.getpid())
while True:
    time.sleep(1)
