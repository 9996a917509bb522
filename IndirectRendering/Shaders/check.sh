#!/usr/bin/env bash
# Compiles every '#pragma kernel' of every .compute in this folder with glslang's HLSL front end
# and exits non-zero when any kernel fails.
set -u
cd "$(dirname "$0")"
command -v glslangValidator >/dev/null ||
    { echo "glslangValidator not found (apt-get install glslang-tools)"; exit 1; }
status=0
for file in *.compute; do
    for kernel in $(sed -n 's/^[[:space:]]*#pragma[[:space:]]\+kernel[[:space:]]\+\([A-Za-z_0-9]\+\).*/\1/p' "$file"); do
        if glslangValidator -D -S comp -e "$kernel" -V "$file" -o /dev/null >/tmp/check_shader.$$ 2>&1; then
            echo "ok     $file $kernel"
        else
            echo "FAILED $file $kernel"
            cat /tmp/check_shader.$$
            status=1
        fi
    done
done
rm -f /tmp/check_shader.$$
exit $status
