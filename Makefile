# The README's commands. Tests run under Mono through dotnet test.
test:
	MONO_IOMAP=all dotnet test tests

.PHONY: test
