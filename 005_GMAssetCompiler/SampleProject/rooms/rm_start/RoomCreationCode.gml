global.level = 1;
