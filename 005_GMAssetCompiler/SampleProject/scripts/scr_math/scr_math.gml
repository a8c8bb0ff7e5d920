function add(a, b) {
	return a + b;
}

function count_to(n) {
	var total = 0;
	for (var i = 0; i < n; i++) {
		if (i == 2) continue;
		total += i;
	}
	var k = 0;
	while (k < n) { k++; if (k > 3) break; }
	do { k--; } until (k <= 0);
	repeat (2) total *= 2;
	switch (n) {
		case 1: total = -1; break;
		case Dir.Right: total = 5; break;
		default: total += 1;
	}
	try { total = add(total, 1); } catch (e) { total = 0; } finally { k = 1; }
	return total;
}

function Crate(n) constructor {
	size = n;
}
