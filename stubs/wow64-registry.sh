#!/bin/sh
# Stand-in for WOW64's registry redirection, the host's part that Mono lacks: on 64-bit Windows a
# 32-bit service's HKLM\SOFTWARE is what 64-bit programs see as HKLM\SOFTWARE\Wow6432Node. In Mono's
# registry folder (MONO_REGISTRY_PATH, else /etc/mono/registry) this links
# LocalMachine/software/wow6432node to its parent folder, so both names open the same key.
set -e
software="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software"
mkdir -p "$software"
[ -L "$software/wow6432node" ] || ln -s . "$software/wow6432node"
