#!/usr/bin/env python3
"""Stand-in for one phone on USB and the tools that reach it: adb, fastboot, heimdall, zadic and
wdi-simple (this file, run under those names). The phone's state is the JSON file named by
$STANDIN_PHONE; each command reads it, acts as the phone would, prints what the real tool prints
and writes the state back."""
import fcntl
import hashlib
import json
import os
import sys

ADB_STATES = ("device", "recovery", "sideload", "offline", "unauthorized")


def md5(path):
    with open(path, "rb") as f:
        return hashlib.md5(f.read()).hexdigest()


def identifier_token(serial):
    return hashlib.sha512(serial.encode()).hexdigest().upper()


def unlock_code(token_hex):
    """The unlock code the token service derives from a phone's identifier token."""
    return hashlib.sha256(bytes.fromhex(token_hex)).digest()


class Failure(Exception):
    pass


def recovery_starts(phone, command):
    """Recovery starting up acts on its command: wipes, then sideload mode or its menu."""
    phone.setdefault("commands", []).append(command)
    phone.setdefault("wiped", []).extend(c[len("--wipe_"):] for c in command if c.startswith("--wipe_"))
    phone["state"] = "sideload" if "--sideload" in command else "recovery"


def shell(phone, command):
    if command == "getprop":
        props = dict(phone["props"], **{"ro.serialno": phone["serial"]})
        return ["[%s]: [%s]" % kv for kv in sorted(props.items())]
    if command == "getprop ro.serialno":
        return [phone["serial"]]
    if command == "ps":
        main = "/sbin/recovery" if phone["state"] == "recovery" else "system_server"
        return ["USER     PID   PPID  NAME", "root      1     0     /init", "root      120   1     " + main]
    if command == "cat /data/misc/adb/adb_keys":
        return phone["adb_keys"]
    if command.startswith("am start"):
        if phone["state"] != "device":
            raise Failure("/sbin/sh: am: not found")
        return ["Starting: Intent { cmp=%s }" % command.split()[-1]]
    if phone["state"] != "recovery":
        raise Failure("/system/bin/sh: %s: Permission denied" % command)
    for statement in (s.strip() for s in command.split(";")):
        words = statement.split()
        if words[:1] == ["echo"] and ">>" in words:
            phone.setdefault("cache_command", []).append(words[1])
        elif words[:1] == ["echo"] and ">" in words:
            phone["cache_command"] = [words[1]]
        elif words == ["killall", "recovery"]:
            command, phone["cache_command"] = phone.get("cache_command", []), []
            recovery_starts(phone, command)
        elif words[:2] != ["mkdir", "-p"]:
            raise Failure("/sbin/sh: %s: not found" % words[0])
    return []


def reboot(phone, target):
    samsung = "usb" in phone
    phone["state"] = {"bootloader": "fastboot", "recovery": "recovery",
                      "download": "download" if samsung else "device"}.get(target, "device")
    return []


def target(phone, args):
    """The serial a command names with -s, else the phone's, and the rest of the command."""
    return (args[1], args[2:]) if args[:1] == ["-s"] else (phone["serial"], args)


def adb(phone, args):
    serial, args = target(phone, args)
    command = args[0]
    if command == "kill-server":
        return []
    if command == "start-server":
        return ["* daemon started successfully *"]
    if command == "devices":
        listed = ["%s\t%s" % (phone["serial"], phone["state"])] if phone["state"] in ADB_STATES else []
        return ["List of devices attached"] + listed
    if serial != phone["serial"] or phone["state"] not in ADB_STATES:
        raise Failure("error: device '%s' not found" % serial)
    if phone["state"] in ("offline", "unauthorized"):
        raise Failure("error: device %s" % phone["state"])
    if command == "sideload":
        if phone["state"] != "sideload":
            raise Failure("error: closed")
        package = args[1]
        if not os.path.exists(package):
            raise Failure("adb: failed to stat file %s" % package)
        out = ["serving: '%s'  (~%d%%)" % (package, p) for p in (0, 25, 50, 75, 100)]
        if os.path.basename(package) != "abort_sideload.img":
            phone.setdefault("sideloaded", []).append(md5(package))
        phone["state"] = "recovery"
        return out + ["Total xfer: 1.00x"]
    if phone["state"] == "sideload":
        raise Failure("error: closed")
    if command == "shell":
        return shell(phone, " ".join(args[1:]))
    if command == "reboot":
        return reboot(phone, args[1] if len(args) > 1 else None)
    if command == "reboot-bootloader":
        return reboot(phone, "bootloader")
    raise Failure("adb: unknown command %s" % command)


def fastboot_vars(phone):
    name, locked, unlocked = phone["lock_var"]
    return dict(phone["vars"], serialno=phone["serial"], **{name: locked if phone["locked"] else unlocked})


def write_partition(phone, partition, value):
    if phone["locked"]:
        raise Failure("FAILED (remote: not allowed in locked state)")
    if partition not in phone["partitions"]:
        raise Failure("FAILED (remote: partition does not exist)")
    phone["partitions"][partition] = value


def fastboot(phone, args):
    serial, args = target(phone, args)
    command = args[0]
    if command == "devices":
        return ["%s\tfastboot" % phone["serial"]] if phone["state"] == "fastboot" else []
    if serial != phone["serial"] or phone["state"] != "fastboot":
        raise Failure("error: device not found")
    if command == "getvar" and args[1] == "all":
        return ["(bootloader) %s: %s" % kv for kv in sorted(fastboot_vars(phone).items())] + ["all: Done!"]
    if command == "oem" and args[1] == "unlock" and phone["oem_unlock"]:
        phone["locked"] = False
        return ["...", "OKAY [  0.010s]"]
    if command == "oem" and args[1] == "get_identifier_token" and phone.get("token_unlock"):
        token = identifier_token(phone["serial"])
        lines = [token[i:i + 32] for i in range(0, len(token), 32)]
        lines = ["<<<< Identifier Token Start >>>>"] + lines + ["<<<<< Identifier Token End >>>>>"]
        return ["(bootloader) " + line for line in lines] + ["OKAY [  0.010s]"]
    if command == "oem":
        raise Failure("FAILED (remote: unknown command)")
    if command in ("flash", "boot") and not os.path.exists(args[-1]):
        raise Failure("error: cannot load '%s'" % args[-1])
    if command == "flash" and args[1] == "unlocktoken":
        with open(args[2], "rb") as f:
            if not phone.get("token_unlock") or f.read() != unlock_code(identifier_token(phone["serial"])):
                raise Failure("FAILED (remote: unlock token check failed)")
        # The user confirms the unlock on the phone, which then restarts into Android.
        phone["locked"] = False
        phone["state"] = "device"
        return ["sending 'unlocktoken'...", "OKAY", "writing 'unlocktoken'...", "OKAY"]
    if command == "flash":
        write_partition(phone, args[1], md5(args[2]))
        return ["sending '%s'..." % args[1], "OKAY", "writing '%s'..." % args[1], "OKAY"]
    if command in ("erase", "format"):
        write_partition(phone, args[1], command + "d")
        return ["%s '%s'..." % (command, args[1]), "OKAY"]
    if command == "boot":
        if phone["locked"]:
            raise Failure("FAILED (remote: not allowed in locked state)")
        phone["state"] = "recovery"
        return ["downloading 'boot.img'...", "OKAY", "booting...", "OKAY"]
    if command == "reboot":
        return reboot(phone, None) + ["rebooting..."]
    raise Failure("fastboot: unknown command %s" % command)


def heimdall(phone, args, windows):
    if phone["state"] != "download":
        raise Failure("ERROR: Failed to detect compatible download-mode device.")
    if args[0] == "detect":
        return ["Device detected"]
    if args[0] == "close-pc-screen":
        phone["state"] = "device"
        return ["Ending session...", "Rebooting device..."]
    if args[0] != "flash":
        raise Failure("ERROR: unknown action %s" % args[0])
    if windows and phone.get("driver") != phone["needs_driver"]:
        raise Failure("ERROR: Failed to access device. libusb error: -12")
    files = dict(zip((a[2:] for a in args[1::2]), args[2::2]))
    for partition in files:
        if partition not in phone["partitions"]:
            raise Failure('ERROR: Partition "%s" does not exist in the specified PIT.' % partition)
    out = []
    for partition, path in files.items():
        phone["partitions"][partition] = md5(path)
        out += ["Uploading %s" % partition, "100%", "%s upload successful" % partition]
    command = []
    if "CACHE" in files:
        with open(files["CACHE"]) as f:
            command = [line.strip() for line in f if line.startswith("--")]
    # The phone restarts into recovery, which acts on the command the cache image carries.
    recovery_starts(phone, command)
    return out + ["Ending session...", "Rebooting device..."]


def zadic(phone, args):
    usb = phone.get("usb")
    if usb is None:
        return []
    if "--drivertype" in args:
        phone["driver"] = args[args.index("--drivertype") + 1]
        return ["Installing driver %s... Done" % phone["driver"]]
    download = phone["state"] == "download"
    name, ids = (usb["download_name"], usb["download_id"]) if download else (usb["name"], usb["id"])
    return ['Found USB device: "%s" (%s)' % (name, ids)]


def wdi_simple(phone, args):
    phone["winusb"] = "%s:%s" % (args[args.index("--vid") + 1], args[args.index("--pid") + 1])
    return ["WinUSB driver installed"]


def main():
    tool = os.path.basename(sys.argv[0])
    windows = tool.endswith(".exe")
    tool = tool[:-len(".exe")] if windows else tool
    with open(os.environ["STANDIN_PHONE"], "r+") as f:
        fcntl.flock(f, fcntl.LOCK_EX)
        before = f.read()
        phone = json.loads(before)
        tools = {"adb": adb, "fastboot": fastboot, "zadic": zadic, "wdi-simple": wdi_simple,
                 "heimdall": lambda phone, args: heimdall(phone, args, windows)}
        try:
            print("\n".join(tools[tool](phone, sys.argv[1:])))
            status = 0
        except Failure as failure:
            print(failure, file=sys.stderr)
            status = 1
        if phone != json.loads(before):
            f.seek(0)
            f.truncate()
            json.dump(phone, f, indent=2)
    return status


if __name__ == "__main__":
    sys.exit(main())
