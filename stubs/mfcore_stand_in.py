#!/usr/bin/env python3
"""Stand-in for the device's measurement core (the process that talks to Sir.Server).

The real core runs on the sound level meter and cannot be had here. This script does its
socket work as Sir.Server's own code expects it (Program.cs, Message.cs, GeneratedCode/Structs.cs
and GeneratedCode/Enums.cs): it binds the client socket, sends CORE_IS_STARTED, a setup and
measurement data read from a JSON file, requests the server's parameters, changes the language,
sends ROUNDTRIP_TIMING and requests it back, and prints every answer decoded.

Usage: python3 stubs/mfcore_stand_in.py stubs/airborne.json   (Sir.Server must be running)
"""
import json, os, re, socket, struct, sys, time

SERVER_SOCKET = "/sockets_priv/FromMFCorePostProcToDotNetServer"
CLIENT_SOCKET = "/sockets_priv/FromDotNetServerToMFCorePostProc"
ENUMS_CS = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "Sir.Server", "src", "Sir",
                        "Server", "GeneratedCode", "Enums.cs")
CLIENT_ID = 1


def read_enums(path):
    """{class name: {member: value}} from the server's nested 'enum Enum' declarations."""
    enums = {}
    text = open(path, encoding="utf-8").read()
    for cls, body in re.findall(r"class (\w+)\s*\{\s*public enum Enum\s*\{(.*?)\}", text, re.S):
        body = re.sub(r"//[^\n]*|/\*.*?\*/", "", body, flags=re.S)
        enums[cls] = {n: int(v) for n, v in re.findall(r"(\w+)\s*=\s*(-?\d+)", body)}
    return enums


E = read_enums(ENUMS_CS)
P = E["CParams"]


def name_of(cls, value):
    return next((n for n, v in E[cls].items() if v == value), str(value))


def message(pid, payload=b"", force=False):
    # Header as Program.ReadMessage reads it: client id, force flag (1 byte in a 4-byte slot), id.
    return struct.pack("<i?3xi", CLIENT_ID, force, P[pid]) + payload


def setup_payload(s):
    # CDotNetSvrSIRCalcSetup: 48 bytes, fields in the order of _SData.
    return struct.pack("<5i3f2I2i", E["CSiStandard"][s["Standard"]], E["CSiPartitionType"][s["PartitionType"]],
                       E["CSiImpactSource"][s["ImpactSource"]], E["CSiFacadeMethod"][s["FacadeMethod"]],
                       E["CTwelfthSpectrumOctRes"][s["OctaveResolution"]], s["SourceRoomVolume"],
                       s["ReceiveRoomVolume"], s["PartitionAreaSize"], E["CRT60TMeas"][s["RtType"]],
                       s["StartBandIndex"], s["StopBandIndex"], E["CNumOfSpeakerPositions"][s["NumSpeakerPos"]])


def data_payload(averages):
    # CDotNetSvrSIRMeasData: one 88-byte average per CSiBaseMeasurement value but OFF.
    out = b""
    for name in [n for n in E["CSiBaseMeasurement"] if n != "OFF"]:
        values = averages.get(name)
        kind = E["CSiBaseMeasurement"][name] if values else E["CSiBaseMeasurement"]["OFF"]
        out += struct.pack("<i21f", kind, *(values or [0.0] * 21))
    return out


def text(payload):
    return payload.split(b"\0", 1)[0].decode("utf-8", "replace")


def band(v):
    return "---" if v == 0 and str(v).startswith("-") else f"{v:.1f}"


def decode(pid, payload):
    name = name_of("CParams", pid)
    if name == "DOTNETSVR_STATUS":
        return name_of("CDotNetSvrStatus", struct.unpack_from("<i", payload)[0])
    if name == "DOTNETSVR_SIR_CALC_STATUS":
        return name_of("CDotNetSvrSIRCalcStatus", struct.unpack_from("<i", payload)[0])
    if name == "DOTNETSVR_IS_STARTED":
        return str(struct.unpack_from("<I", payload)[0])
    if name.endswith("_STRING"):
        return repr(text(payload))
    if name == "ROUNDTRIP_TIMING":
        count, _ = struct.unpack_from("<2i", payload)
        return f"query count {count}, timestamps (ms) {list(struct.unpack_from('<12q', payload, 8))}"
    if name == "DOTNETSVR_SIR_CALC_RESULTS":
        lines = []
        for slot in range(4):
            f = struct.unpack_from("<21f21ff8i8Iii", payload, slot * 244)
            results, ref, rating = f[0:21], f[21:42], f[42]
            values, types, count, kind = f[43:51], f[51:59], f[59], f[60]
            terms = ", ".join(f"{name_of('CSiSpectrumAdaptionTerms', types[i])}={values[i]}" for i in range(count))
            lines.append(f"  slot {slot}: {name_of('CSiTopMenuSelect', kind)} rating {band(rating)}\n"
                         f"    results:           {' '.join(band(v) for v in results)}\n"
                         f"    shifted reference: {' '.join(band(v) for v in ref)}\n"
                         f"    adaptation terms:  {terms or '-'}")
        return "\n" + "\n".join(lines)
    return payload.hex()


def exchange(sock, msg, expect):
    """Sends msg and prints the answer whose parameter id is expect (None: no answer expected)."""
    sock.sendto(msg, SERVER_SOCKET)
    while expect is not None:
        data = sock.recv(4096)
        client, force, pid = struct.unpack_from("<i?3xi", data)
        label = f"<- {name_of('CParams', pid)}{' (force)' if force else ''}:"
        print(label, decode(pid, data[12:]))
        if pid == P[expect]:
            return data


def main():
    spec = json.load(open(sys.argv[1], encoding="utf-8"))
    if os.path.exists(CLIENT_SOCKET):
        os.remove(CLIENT_SOCKET)
    sock = socket.socket(socket.AF_UNIX, socket.SOCK_DGRAM)
    sock.bind(CLIENT_SOCKET)
    sock.settimeout(10)
    try:
        steps = [("CORE_IS_STARTED", struct.pack("<I", 0), "DOTNETSVR_IS_STARTED"),
                 ("DOTNETSVR_SIR_CALC_SETUP", setup_payload(spec["setup"]), "DOTNETSVR_SIR_CALC_STATUS"),
                 ("DOTNETSVR_SIR_CALC_REQUEST", data_payload(spec["averages"]), "DOTNETSVR_SIR_CALC_STATUS")]
        steps += [("PARAM_REQUEST", struct.pack("<I", P[p]), p) for p in
                  ("DOTNETSVR_SIR_CALC_RESULTS", "DOTNETSVR_STATUS", "DOTNETSVR_STATUS_STRING",
                   "DOTNETSVR_SIR_CALC_STATUS", "DOTNETSVR_SIR_VERSION_STRING", "DOTNETSVR_SIR_STATUS_STRING")]
        steps += [("APPERANCE_LANGUAGE", struct.pack("<I", E["CApperanceLanguage"][spec.get("language", "ENGLISH")]),
                   "DOTNETSVR_STATUS"),
                  ("ROUNDTRIP_TIMING", struct.pack("<iiq", 1, 0, int(time.time() * 1000)), None),
                  ("PARAM_REQUEST", struct.pack("<I", P["ROUNDTRIP_TIMING"]), "ROUNDTRIP_TIMING")]
        for pid, payload, expect in steps:
            print(f"-> {pid}" + (f" {name_of('CParams', struct.unpack('<I', payload)[0])}" if pid == "PARAM_REQUEST" else ""))
            exchange(sock, message(pid, payload), expect)
    finally:
        sock.close()
        os.remove(CLIENT_SOCKET)


if __name__ == "__main__":
    main()
