# `make` builds the stand-ins and every program into build/; `make test` also runs the tests.
SRC := $(shell find src -name '*.cs') stubs/GASS.CUDA.cs
REFS := -r:System.Windows.Forms.dll -r:System.Drawing.dll -r:System.Runtime.Remoting.dll \
	-r:System.ServiceProcess.dll -r:System.Management.dll -r:System.Configuration.Install.dll \
	-r:System.Xml.dll -r:Mono.Posix.dll
MCS := mcs -sdk:4.8 -unsafe -nologo -debug -warn:0 $(REFS)
NS := com.ixleria.allerel
TOOLS := plx:plx plxSwitch:plxSwitch nvml:nvml cuda:Cuda bwt:bwt ati:AtiAdapterScanner

all: stubs build/cvAgent.exe build/windows/cvAgent.exe tools

stubs:
	$(MAKE) -C stubs

build/cvAgent.exe: $(SRC) src/app.config
	mkdir -p build
	$(MCS) -main:$(NS).cvAgentLinux -out:$@ $(SRC)
	cp src/app.config $@.config

# The Windows agent: the same sources, its own start; it runs on Windows.
build/windows/cvAgent.exe: $(SRC) src/app.config
	mkdir -p build/windows
	$(MCS) -main:$(NS).cvAgentWindows -out:$@ $(SRC)
	cp src/app.config $@.config

tools: $(SRC) src/app.config
	mkdir -p build
	for t in $(TOOLS); do \
		$(MCS) -main:$(NS).$${t#*:} -out:build/$${t%%:*}.exe $(SRC) || exit 1; \
		cp src/app.config build/$${t%%:*}.exe.config; \
	done

test: all
	LD_LIBRARY_PATH=$(CURDIR)/stubs xvfb-run -a -s "-screen 0 1024x768x24" \
		dotnet test tests/cvAgent.Tests.csproj

clean:
	rm -rf build tests/bin tests/obj
	$(MAKE) -C stubs clean

.PHONY: all stubs tools test clean
