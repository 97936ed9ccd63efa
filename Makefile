# The README's commands. Tests and the example run under Mono, with the kernel32 stand-in preloaded.
KERNEL32 = stubs/kernel32/libkernel32.so
AGENT = example/SystemDrive/VelvoTro/SentinelAgent/Temp
REQUESTS ?= /Home/Index /Home/Fail /Home/Api
RUN = LD_PRELOAD=$(CURDIR)/$(KERNEL32) MONO_IOMAP=all

test: $(KERNEL32)
	$(RUN) dotnet test tests

example: $(KERNEL32)
	dotnet build example/Host/Host.csproj
	mkdir -p $(AGENT)/Errors $(AGENT)/AppPools $(AGENT)/Control
	$(RUN) mono --debug example/Site/bin/Host.exe $(REQUESTS)

$(KERNEL32): stubs/kernel32/kernel32.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<

.PHONY: test example
