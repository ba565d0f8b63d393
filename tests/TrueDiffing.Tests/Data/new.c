/* Built with: gcc -O1 -c new.c -o new.o (aarch64); the tests read the object file. */
const char *greeting(void) { return "Hello from version two"; }
int shared_add(int a, int b) { return a + b; }
int changed(int x) { if (x > 10) return x * 5 + 4; return x - 1; }
int added_fn(int x, int y) { return x * y + 9; }
