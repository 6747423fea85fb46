#!/bin/sh
# Builds the MPC stand-in's root folder (run as root): busybox with its applets, util-linux blkid
# and openssl with their libraries, and the files the device's scripts read. Usage: build-root.sh ROOT
set -eu
ROOT=$1
[ ! -e "$ROOT" ] || { echo "$ROOT exists" >&2; exit 1; }
mkdir -p "$ROOT"
cd "$ROOT"
mkdir -p bin sbin usr/bin usr/sbin dev etc root tmp run data var/lib/acvs media/MPC-SSD \
  proc/device-tree sys/firmware/devicetree/base usr/local/lib
copy() { # a program and the libraries ldd lists for it
  cp "$1" "./$2"
  for lib in $(ldd "$1" | grep -o '/[^ ]*'); do mkdir -p ".$(dirname "$lib")"; cp -L "$lib" ".$lib"; done
}
copy /bin/busybox bin/busybox
for applet in $(/bin/busybox --list-full); do
  case "${applet##*/}" in busybox|mount|umount|reboot|poweroff|halt) continue ;; esac
  [ -e "$applet" ] || ln -s /bin/busybox "$applet"
done
rm -f sbin/blkid usr/bin/openssl bin/uname
copy /usr/sbin/blkid sbin/blkid
copy /usr/bin/openssl usr/bin/openssl
mknod -m 666 dev/null c 1 3
mknod -m 666 dev/zero c 1 5
mknod -m 666 dev/urandom c 1 9
echo 'root:x:0:0:root:/root:/bin/sh' > etc/passwd
echo 'root:x:0:' > etc/group
# Device identity: an MPC Key 61 on MPC OS 3.10.1 with an ext4 SSD at /media/MPC-SSD.
printf '#!/bin/sh\n# Stand-in for the MPC application binary.\nexit 0\n' > usr/bin/MPC
chmod 755 usr/bin/MPC
printf 'Akai Professional MPC Key 61\000' > proc/device-tree/model
printf 'A12345678\000' > proc/device-tree/serial-number
printf 'ACVM\000' > sys/firmware/devicetree/base/inmusic,product-code
echo 3.10.1.45 > tmp/com.akaipro.mpc.version
printf '/dev/root / ext4 rw,relatime 0 0\n/dev/sda1 /media/MPC-SSD ext4 rw,relatime 0 0\ntmpfs /run tmpfs rw 0 0\n' > proc/mounts
truncate -s 4M dev/sda1
mkfs.ext4 -q -F -U "$(cat /proc/sys/kernel/random/uuid)" dev/sda1
cat > bin/uname <<'SH'
#!/bin/sh
# The stand-in reports the MPC's ARMv7 architecture.
case "${1:-}" in -m) echo armv7l ;; *) exec /bin/busybox uname "$@" ;; esac
SH
cat > bin/systemctl <<'SH'
#!/bin/sh
# Stand-in for systemctl: keeps acvs.service's state in /var/lib/acvs.
state=/var/lib/acvs
action= property= quiet=0
while [ $# -gt 0 ]; do
  case "$1" in
    --quiet) quiet=1 ;;
    --no-block|--value) ;;
    -p) shift; property=$1 ;;
    *) [ -n "$action" ] || action=$1 ;;
  esac
  shift
done
active() { [ "$(cat $state/active)" = active ]; }
started() { head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n' > $state/invocation; echo active > $state/active; }
case "$action" in
  is-active) if active; then [ $quiet = 1 ] || echo active; exit 0; fi; [ $quiet = 1 ] || echo inactive; exit 3 ;;
  show) case "$property" in
      InvocationID) if active; then cat $state/invocation; fi; echo ;;
      Environment) cat $state/environment ;;
    esac ;;
  start) active || started ;;
  restart) started ;;
  stop) echo inactive > $state/active; : > $state/invocation ;;
  daemon-reload) ;;
  *) echo "systemctl: unsupported $action" >&2; exit 1 ;;
esac
SH
chmod 755 bin/uname bin/systemctl
: > var/lib/acvs/environment
echo inactive > var/lib/acvs/active
chroot . /bin/systemctl start acvs.service
