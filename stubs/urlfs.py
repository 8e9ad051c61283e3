# Stand-in for Windows' registration of the teldeto.whiteboard: URL protocol (Mono's hand-over to xdg-open fails):
# a FUSE folder, put first on PATH, in which every name starting "teldeto.whiteboard:" is an executable script that
# starts FFNotes2 with that name as its argument, apart from the caller as the Windows shell does. Usage: /usr/bin/python3 urlfs.py MOUNTPOINT FFNOTES2
import errno, stat, sys
from fusepy import FUSE, FuseOSError, Operations


class UrlFolder(Operations):
    def __init__(self, ffnotes2):
        self.script = ('#!/bin/sh\n\'%s\' "${0##*/}" &\n' % ffnotes2).encode()

    def getattr(self, path, fh=None):
        if path == '/':
            return {'st_mode': stat.S_IFDIR | 0o755, 'st_nlink': 2}
        if path[1:].startswith('teldeto.whiteboard:'):
            return {'st_mode': stat.S_IFREG | 0o755, 'st_nlink': 1, 'st_size': len(self.script)}
        raise FuseOSError(errno.ENOENT)

    def read(self, path, size, offset, fh):
        return self.script[offset:offset + size]

    def readdir(self, path, fh):
        return ['.', '..']


FUSE(UrlFolder(sys.argv[2]), sys.argv[1], foreground=True)
