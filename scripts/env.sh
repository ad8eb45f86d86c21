# Settings shared by the start scripts, the tests and .ci/run. Source it; each value can be set beforehand.
REPO="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export BELNETIA_INSTALL="${BELNETIA_INSTALL:-$REPO/.install}"
# Mono's file-backed registry holds HKLM\SYSTEM\CurrentControlSet\Services\Kserver.exe\ImagePath.
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$BELNETIA_INSTALL/registry}"
# Lets the code's backslash paths work under Mono.
export MONO_IOMAP=all
