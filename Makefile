# KickStart, built with Debian's mono (see README.md).
MCS = mcs -pkg:gtk-sharp-2.0 -r:Mono.Posix
KICKSTART_SRC = src/KickStart/src/Main.cs src/KickStart/gtk-gui/MainWindow.cs src/Builder/src/Common/Gui.cs

all: bin/KickStart.exe stubs/Marconi.exe

bin/Welnevia.Utilities.dll: $(wildcard src/Utilities/src/*.cs)
	mkdir -p bin
	mcs -target:library -out:$@ $^

bin/KickStart.exe: bin/Welnevia.Utilities.dll $(KICKSTART_SRC)
	$(MCS) -r:bin/Welnevia.Utilities.dll -out:$@ $(KICKSTART_SRC)

stubs/Marconi.exe: stubs/Marconi.cs
	mcs -out:$@ $<

tests/Tests.dll: $(wildcard tests/*.cs src/Utilities/src/*.cs)
	$(MCS) -pkg:nunit -target:library -out:$@ $^

check: all tests/Tests.dll
	xvfb-run -a nunit-console -nologo tests/Tests.dll

# Stages bin/ as a downloaded update of a scratch Marconi folder and starts KickStart there.
run: all
	rm -rf run
	mkdir -p run/App/updates
	cp bin/* run/App/updates/
	cp stubs/Marconi.exe run/App/
	touch run/App/updates/.downloaded
	mono run/App/updates/KickStart.exe -ET=Marconi.exe -EN=Marconi -EC=Marconi

clean:
	rm -rf bin run stubs/*.exe tests/*.dll TestResult.xml

.PHONY: all check run clean
