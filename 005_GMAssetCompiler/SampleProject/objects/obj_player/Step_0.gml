with (self) {
	x += add(1, 0);
}
if (x > 100) exit;
score = count_to(lives);
