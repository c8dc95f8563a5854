"""Shared by stubs/setup and stubs/sqlcmd, the stand-ins for SQL Server's setup and sqlcmd.
Each installed instance is one JSON file under $SQLSERVER_STUB_DIR: its sa password, its master
data file and its databases with their files."""
import json, os, sys

DIR = os.environ.get('SQLSERVER_STUB_DIR') or os.path.expanduser('~/.sqlserver-stub')


def fail(message):
    """Prints the error on stdout, as the real tools do, and exits 1."""
    print(message)
    sys.exit(1)


def record_path(name):
    return os.path.join(DIR, name.upper() + '.json')


def load(name):
    """None when the instance is not installed."""
    if not os.path.exists(record_path(name)):
        return None
    with open(record_path(name)) as f:
        return json.load(f)


def save(name, record):
    os.makedirs(DIR, exist_ok=True)
    with open(record_path(name), 'w') as f:
        json.dump(record, f, indent=1)
