# Builds the Windows API stand-in (stubs/) and the program, runs the tests and the program under Mono.
STUBS := stubs/libkernel32.so stubs/libuser32.so stubs/libshell32.so
EXE := src/bin/Debug/net48/DropboxIgnore.exe
# Mono finds kernel32.dll only through LD_PRELOAD, user32.dll and shell32.dll on LD_LIBRARY_PATH
WINAPI := LD_PRELOAD=$(CURDIR)/stubs/libkernel32.so LD_LIBRARY_PATH=$(CURDIR)/stubs
# the tests' own home, so that they neither read nor change the settings of the user who runs them
TESTHOME := $(CURDIR)/tests/DropboxIgnore.Tests/bin/home

.PHONY: build test run clean

build: $(STUBS)
	dotnet build src/DropboxIgnore.csproj

stubs/lib%.so: stubs/winapi.c
	gcc -shared -fPIC -Wall -O2 -o $@ $<

test: $(STUBS)
	dotnet build tests/DropboxIgnore.Tests
	rm -rf $(TESTHOME) && mkdir -p $(TESTHOME)
	xvfb-run -a dotnet test tests/DropboxIgnore.Tests --no-build $(addprefix -e ,$(WINAPI) HOME=$(TESTHOME))

run: build
	env $(WINAPI) PATH=$(CURDIR)/stubs:$$PATH mono $(EXE) $(ARGS)

clean:
	rm -f $(STUBS)
	rm -rf src/bin src/obj tests/DropboxIgnore.Tests/bin tests/DropboxIgnore.Tests/obj
