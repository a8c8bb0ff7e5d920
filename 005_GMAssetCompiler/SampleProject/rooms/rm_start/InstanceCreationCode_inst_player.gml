lives = 5;
