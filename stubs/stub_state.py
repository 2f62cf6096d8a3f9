"""State shared by the CLI stand-ins in this folder (codex, claude, agy); not a stand-in itself.

Each stand-in keeps one JSON file in the home it is given: the login (email, expired) and two usage
windows, 5 hours and 7 days. Usage starts at 0 % used with no window running; each warm-up adds 1 %
to each window and starts any window not running.
"""
import json
import os
import sys
import time

WINDOWS = (("primary", 300), ("secondary", 10080))


def load(path):
    try:
        with open(path, encoding="utf-8") as file:
            return json.load(file)
    except (OSError, ValueError):
        return {}


def save(path, state):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as file:
        json.dump(state, file, indent=2)


def log_in(path, state, home):
    state["email"] = os.path.basename(os.path.normpath(home)) + "@example.com"
    state["expired"] = False
    save(path, state)
    return state["email"]


def windows(state):
    """The windows in order; one whose reset time has passed starts over, unused and not running."""
    now = time.time()
    result = state.setdefault("windows", {})
    for name, minutes in WINDOWS:
        window = result.setdefault(name, {"used": 0, "resetsAt": None, "minutes": minutes})
        if window["resetsAt"] is not None and window["resetsAt"] <= now:
            window["used"], window["resetsAt"] = 0, None
    return [result[name] for name, _ in WINDOWS]


def warm_up(path, state):
    """A send: refused without a valid login, else counted in every window."""
    if not state.get("email") or state.get("expired"):
        print("Error: 401 Unauthorized - please log in again", file=sys.stderr)
        sys.exit(1)
    now = time.time()
    for window in windows(state):
        window["used"] = min(100, window["used"] + 1)
        if window["resetsAt"] is None:
            window["resetsAt"] = int(now + window["minutes"] * 60)
    save(path, state)
    print("Hello! How can I help you today?")
