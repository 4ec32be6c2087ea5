OUT := src/TunesGoSevice/bin/Debug/net48
TEST_OUT := tests/TunesGoSevice.Tests/bin/Debug/net48

.PHONY: build test run

# The stand-ins go beside TunesGoSevice.exe in both outputs.
build:
	dotnet build tests/TunesGoSevice.Tests
	for dir in $(OUT) $(TEST_OUT); do \
		gcc -shared -fPIC -o $$dir/libuser32.so stubs/user32.c -lX11 -lpthread && \
		gcc -shared -fPIC -o $$dir/libkernel32.so stubs/kernel32.c && \
		gcc -o $$dir/iMusic.exe stubs/companion.c || exit 1; \
	done

test: build
	LD_PRELOAD=$(CURDIR)/$(TEST_OUT)/libkernel32.so xvfb-run -a -s -noreset dotnet test tests/TunesGoSevice.Tests --no-build

run: build
	LD_PRELOAD=$(CURDIR)/$(OUT)/libkernel32.so mono $(OUT)/TunesGoSevice.exe
