# `make test` builds everything (the native stand-in is built by ic4/ic4.csproj) and runs the
# tests under Mono; `make run` starts the program, under Xvfb when no display is set.
XUNIT := $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
XVFB := xvfb-run -a -s "-screen 0 1920x1080x24"

build:
	dotnet build IMX900HDR.slnx

test: build
	cd tests/bin/Debug/net48 && HOME=$$(mktemp -d) DESKTOP_SESSION=KDE $(XVFB) mono $(XUNIT) Tests.dll -noshadow

run: build
	cd IMX900HDR/bin/Debug/net48 && $(if $(DISPLAY),,$(XVFB)) mono IMX900HDR.exe

.PHONY: build test run
