/* Built with: gcc -O1 -c old.c -o old.o (aarch64), then llvm-strip -o old-stripped.o old.o; the tests read the object files. */
const char *greeting(void) { return "Hello from version one"; }
int shared_add(int a, int b) { return a + b; }
int changed(int x) { if (x > 10) return x * 3; return x + 1; }
int removed_fn(int x) { return x * 7 - 2; }
