export LD_LIBRARY_PATH := $(CURDIR)/stubs
export PATH := $(CURDIR)/stubs:$(PATH)
export ARGS
KEYSERVER_PORT ?= 18765

stubs/libkernel32.so: stubs/kernel32.c
	gcc -shared -fPIC -o $@ $<

test: stubs/libkernel32.so
	python3 stubs/keyserver.py $(KEYSERVER_PORT) & pid=$$!; \
	KEYSERVER_URL='http://127.0.0.1:$(KEYSERVER_PORT)/check?key=' xvfb-run -a dotnet test tests; \
	rc=$$?; kill $$pid; exit $$rc

example: stubs/libkernel32.so
	dotnet build example
	set -f; xvfb-run -a mono example/bin/Debug/net48/Example.exe $$ARGS

.PHONY: test example
