# Stand-in for the Modbus device: not the real device, only what lets the library run.
# A Modbus RTU slave at address 1 (functions 3, 4 and 16, from Debian's python3-pymodbus) on one
# end of a virtual serial cable made by Debian's socat. The library opens PORT, the slave
# serves PORT.dev. Run with /usr/bin/python3: /usr/bin/python3 stubs/device.py /tmp/ttyModbus
import signal
import subprocess
import sys
import time
import os

from pymodbus.datastore import ModbusSequentialDataBlock, ModbusServerContext, ModbusSlaveContext
from pymodbus.server import StartSerialServer
from pymodbus.transaction import ModbusRtuFramer

port = sys.argv[1]
device_end = port + ".dev"
cable = subprocess.Popen(["socat", "pty,raw,echo=0,link=" + port, "pty,raw,echo=0,link=" + device_end])
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
try:
	while not (os.path.exists(port) and os.path.exists(device_end)):
		time.sleep(0.05)
	# Register 1 of the library is address 0 of the blocks; holding and input registers differ.
	store = ModbusSlaveContext(
		hr=ModbusSequentialDataBlock(0, [100 + i for i in range(20)]),
		ir=ModbusSequentialDataBlock(0, [200 + i for i in range(20)]),
		zero_mode=True)
	StartSerialServer(context=ModbusServerContext(slaves={1: store}, single=False),
		framer=ModbusRtuFramer, port=device_end, baudrate=9600)
finally:
	cable.terminate()
