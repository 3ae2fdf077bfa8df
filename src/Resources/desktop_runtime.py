"""Rhino Elnerio's Desktop runtime: prepares a Python environment with the bundled rhino_mcp wheel and
launches its MCP server. Standard library only.

  python -I desktop_runtime.py prepare --root R --wheel W --resources D --plugin-version V --allow-downloads
         [--rebuild-damaged-metadata]
      Builds a new generation R/generations/g-<32 hex>/ (env/ with the wheel installed, resources/ copied
      from D, manifest.json), copies this file to R/desktop_runtime.py, then selects the generation in
      R/current.json. Progress goes to stderr as ELNERIO_SETUP_PROGRESS:<text>; success prints {"root": R}.
      On failure it prints one line to stderr, exits 1 and leaves the previous generation selected.
  <runtime python> -I R/desktop_runtime.py launch
      Runs the rhino_mcp MCP server over stdio.
"""

import argparse
import hashlib
import json
import os
import shutil
import subprocess
import sys
import uuid
import venv
import zipfile


def progress(text):
    sys.stderr.write("ELNERIO_SETUP_PROGRESS:" + text + "\n")
    sys.stderr.flush()


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def write_json(path, data):
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(data, f, indent=2)
    os.replace(path + ".tmp", path)


def build_generation(generation, args):
    """Lays out one generation folder; returns its manifest's files table."""
    env = os.path.join(generation, "env")
    progress("Creating the Python environment...")
    venv.create(env, with_pip=False, symlinks=os.name != "nt")
    python = os.path.join(env, "Scripts", "python.exe")
    if not os.path.exists(python):
        os.makedirs(os.path.dirname(python), exist_ok=True)
        os.symlink(os.path.join("..", "bin", "python"), python)
    site = subprocess.run([python, "-I", "-c", "import sysconfig; print(sysconfig.get_paths()['purelib'])"],
                          capture_output=True, text=True, check=True).stdout.strip()
    progress("Installing the bundled Rhino server...")
    with zipfile.ZipFile(args.wheel) as wheel:
        wheel.extractall(site)
        installed = [os.path.join(site, name) for name in wheel.namelist() if not name.endswith("/")]
    progress("Copying the plug-in's resources...")
    copied = []
    for folder, dirs, names in os.walk(args.resources):
        relative = os.path.relpath(folder, args.resources)
        dirs[:] = [d for d in dirs if d != "__pycache__" and not (relative == "." and d == "wheel")]
        for name in names:
            if name != "desktop_runtime.py":
                target = os.path.normpath(os.path.join(generation, "resources", relative, name))
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copyfile(os.path.join(folder, name), target)
                copied.append(target)
    return {os.path.relpath(path, generation).replace(os.sep, "/"): sha256(path) for path in copied + installed}


def prepare(args):
    root = os.path.abspath(args.root)
    progress("Checking the bundled installer and existing setup...")
    if not os.path.isfile(args.wheel) or not os.path.isdir(args.resources):
        raise RuntimeError("The bundled wheel or resources folder is missing.")
    name = "g-" + uuid.uuid4().hex
    generation = os.path.join(root, "generations", name)
    try:
        files = build_generation(generation, args)
        manifest = os.path.join(generation, "manifest.json")
        write_json(manifest, {"format": 1, "version": args.plugin_version,
                              "wheel_sha256": sha256(args.wheel), "files": files})
        progress("Selecting the new runtime...")
        launcher = os.path.join(root, "desktop_runtime.py")
        shutil.copyfile(os.path.abspath(__file__), launcher + ".tmp")
        os.replace(launcher + ".tmp", launcher)
        write_json(os.path.join(root, "current.json"),
                   {"format": 1, "generation": name, "manifest_sha256": sha256(manifest)})
    except BaseException:
        shutil.rmtree(generation, ignore_errors=True)
        raise
    print(json.dumps({"root": args.root}))


def launch():
    from rhino_mcp import server
    server.main()


def main(argv):
    parser = argparse.ArgumentParser(prog="desktop_runtime.py")
    commands = parser.add_subparsers(dest="command", required=True)
    setup = commands.add_parser("prepare")
    for option in ("--root", "--wheel", "--resources", "--plugin-version"):
        setup.add_argument(option, required=True)
    setup.add_argument("--allow-downloads", action="store_true")
    setup.add_argument("--rebuild-damaged-metadata", action="store_true")
    commands.add_parser("launch")
    args = parser.parse_args(argv)
    if args.command == "launch":
        return launch()
    try:
        prepare(args)
    except Exception as e:
        sys.stderr.write("Desktop runtime preparation failed: %s\n" % (" ".join(str(e).split()) or type(e).__name__))
        return 1
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
